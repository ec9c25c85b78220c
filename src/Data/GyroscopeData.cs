/*
 * Stores one gyroscope reading as X, Y and Z values; DatabaseService sorts on RecordTime to return
 * the most recent readings.
 */
using System;
using SQLite;

namespace liangleme.Data;

// 陀螺仪数据模型
[Table("GyroscopeData")]
public class GyroscopeData
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    [Column("RecordTime")]
    public DateTime RecordTime { get; set; }
    
    [Column("X")]
    public double X { get; set; }
    
    [Column("Y")]
    public double Y { get; set; }
    
    [Column("Z")]
    public double Z { get; set; }
}
