/*
 * A settings row; DatabaseService reads and writes these by Key, so Id is only the table's
 * internal key.
 */
using SQLite;

namespace liangleme.Data;

// 系统设置模型
[Table("Settings")]
public class Setting
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    [Column("Key")]
    public string Key { get; set; }
    
    [Column("Value")]
    public string Value { get; set; }
    
    [Column("Description")]
    public string Description { get; set; }
}
