/*
 * Records one SMS send attempt with its outcome, test flag and duration; DatabaseService lists
 * these newest first by SendTime.
 */
using System;
using SQLite;

namespace liangleme.Data;

// 短信发送历史记录模型
[Table("SmsHistory")]
public class SmsHistory
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    [Column("SendTime")]
    public DateTime SendTime { get; set; }
    
    [Column("RecipientNumber")]
    public string RecipientNumber { get; set; }
    
    [Column("Content")]
    public string Content { get; set; }
    
    /// <summary>
    /// Kept as a boolean, so only success or failure is stored, with no failure reason.
    /// </summary>
    [Column("Status")]
    public bool Status { get; set; } // true: 成功，false: 失败
    
    [Column("IsTest")]
    public bool IsTest { get; set; } // 是否为测试发送
    
    [Column("SendDuration")]
    public long SendDuration { get; set; } // 发送耗时（毫秒）
}
