/*
 * Maps one row of the Contacts table; DatabaseService lists contacts by SortOrder and, on add or
 * update, clears IsPrimary on other rows when setting it.
 */
using SQLite;

namespace liangleme.Data;

// 联系人模型
[Table("Contacts")]
public class Contact
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    [Column("Name")]
    public string Name { get; set; }
    
    [Column("PhoneNumber")]
    public string PhoneNumber { get; set; }
    
    [Column("IsPrimary")]
    public bool IsPrimary { get; set; }
    
    [Column("SortOrder")]
    public int SortOrder { get; set; }
}
