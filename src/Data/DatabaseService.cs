/*
 * Wraps one SQLite async connection over the given file and creates the four tables in the
 * constructor, so every later call finds them. Each region is CRUD for one table: SMS history and
 * gyroscope readings come back newest first, contacts by SortOrder, and settings are looked up by
 * their Key column rather than their Id. Backup copies the database file into a Backups folder
 * under app data under a timestamped name. Restore copies such a file back over the database path,
 * keeping a .temp copy of the current file to put back if the copy or the table check fails.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace liangleme.Data;

public class DatabaseService
{
    /// <summary>
    /// Single connection shared by every method; RestoreDatabaseAsync closes it before overwriting
    /// the file.
    /// </summary>
    private readonly SQLiteAsyncConnection _database;

    public DatabaseService(string dbPath)
    {
        _database = new SQLiteAsyncConnection(dbPath);
        // Waits on each table creation so the object is usable as soon as the constructor returns;
        // CreateTableAsync keeps an existing table and its rows.
        InitializeDatabaseSync();
    }

    private void InitializeDatabaseSync()
    {
        try
        {
            // 创建表
            _database.CreateTableAsync<SmsHistory>().Wait();
            _database.CreateTableAsync<Contact>().Wait();
            _database.CreateTableAsync<Setting>().Wait();
            _database.CreateTableAsync<GyroscopeData>().Wait();
        }
        catch (Exception)
        {
            throw;
        }
    }

    #region 短信历史记录

    // 添加短信历史记录
    public async Task<int> AddSmsHistoryAsync(SmsHistory history)
    {
        // InsertAsync fills the auto-increment Id on the passed object and returns the number of
        // rows inserted.
        return await _database.InsertAsync(history);
    }

    // 获取所有短信历史记录
    public async Task<List<SmsHistory>> GetAllSmsHistoryAsync()
    {
        // Sorted by SendTime descending, so the latest send is first.
        return await _database.Table<SmsHistory>().OrderByDescending(h => h.SendTime).ToListAsync();
    }

    // 根据 ID 获取短信历史记录
    public async Task<SmsHistory> GetSmsHistoryByIdAsync(int id)
    {
        // Returns null when no row has that Id.
        return await _database.Table<SmsHistory>().Where(h => h.Id == id).FirstOrDefaultAsync();
    }

    // 删除短信历史记录
    public async Task<int> DeleteSmsHistoryAsync(int id)
    {
        // Deletes by primary key; returns 0 when no row matched.
        return await _database.DeleteAsync<SmsHistory>(id);
    }

    // 删除所有短信历史记录
    public async Task<int> DeleteAllSmsHistoryAsync()
    {
        return await _database.DeleteAllAsync<SmsHistory>();
    }

    // 更新短信历史记录
    public async Task<int> UpdateSmsHistoryAsync(SmsHistory history)
    {
        // UpdateAsync matches on Id, so the object must carry the Id from an earlier insert or
        // read; returns the count of rows changed.
        return await _database.UpdateAsync(history);
    }

    #endregion

    #region 联系人管理

    // 添加联系人
    public async Task<int> AddContactAsync(Contact contact)
    {
        // 如果设置为主联系人，先将其他联系人的主联系人状态取消
        if (contact.IsPrimary)
        {
            // Clears the flag on every existing row before the insert, so the new contact is the
            // only primary one afterwards.
            await _database.ExecuteAsync("UPDATE Contacts SET IsPrimary = 0 WHERE IsPrimary = 1");
        }

        return await _database.InsertAsync(contact);
    }

    // 获取所有联系人
    public async Task<List<Contact>> GetAllContactsAsync()
    {
        return await _database.Table<Contact>().OrderBy(c => c.SortOrder).ToListAsync();
    }

    // 根据 ID 获取联系人
    public async Task<Contact> GetContactByIdAsync(int id)
    {
        return await _database.Table<Contact>().Where(c => c.Id == id).FirstOrDefaultAsync();
    }

    // 获取主联系人
    public async Task<Contact> GetPrimaryContactAsync()
    {
        // Returns null when no contact is primary.
        return await _database.Table<Contact>().Where(c => c.IsPrimary).FirstOrDefaultAsync();
    }

    // 更新联系人
    public async Task<int> UpdateContactAsync(Contact contact)
    {
        // 如果设置为主联系人，先将其他联系人的主联系人状态取消
        if (contact.IsPrimary)
        {
            // Excludes this contact's own Id; e.g. updating contact 3 as primary clears contact
            // 1's flag, then the update below writes contact 3 with the flag set.
            await _database.ExecuteAsync("UPDATE Contacts SET IsPrimary = 0 WHERE IsPrimary = 1 AND Id != ?", contact.Id);
        }

        // When IsPrimary is false other rows are left alone, so this can leave the table with no
        // primary contact.
        return await _database.UpdateAsync(contact);
    }

    // 删除联系人
    public async Task<int> DeleteContactAsync(int id)
    {
        return await _database.DeleteAsync<Contact>(id);
    }

    // 删除所有联系人
    public async Task<int> DeleteAllContactsAsync()
    {
        return await _database.DeleteAllAsync<Contact>();
    }

    #endregion

    #region 系统设置

    // 添加或更新设置
    public async Task<int> AddOrUpdateSettingAsync(string key, string value, string description = "")
    {
        // Upsert by Key: an existing row is edited in place, otherwise a new row is inserted; both
        // branches return the affected row count.
        var setting = await _database.Table<Setting>().Where(s => s.Key == key).FirstOrDefaultAsync();
        if (setting != null)
        {
            setting.Value = value;
            // Description is always overwritten, so a call without it resets the stored
            // description to an empty string.
            setting.Description = description;
            return await _database.UpdateAsync(setting);
        }
        else
        {
            var newSetting = new Setting
            {
                Key = key,
                Value = value,
                Description = description
            };
            return await _database.InsertAsync(newSetting);
        }
    }

    // 获取设置值
    public async Task<string> GetSettingAsync(string key, string defaultValue = "")
    {
        var setting = await _database.Table<Setting>().Where(s => s.Key == key).FirstOrDefaultAsync();
        // Falls back to defaultValue both when the key is absent and when the stored Value is
        // null.
        return setting?.Value ?? defaultValue;
    }

    // 删除设置
    public async Task<int> DeleteSettingAsync(string key)
    {
        // Raw SQL removes every row with this key and returns how many were deleted.
        return await _database.ExecuteAsync("DELETE FROM Settings WHERE Key = ?", key);
    }

    #endregion

    #region 陀螺仪数据管理

    // 添加陀螺仪数据
    public async Task<int> AddGyroscopeDataAsync(GyroscopeData data)
    {
        return await _database.InsertAsync(data);
    }

    // 获取最近的陀螺仪数据
    public async Task<List<GyroscopeData>> GetLatestGyroscopeDataAsync(int count)
    {
        // Takes the newest count readings, newest first; e.g. count 10 with 3 stored rows returns
        // those 3.
        return await _database.Table<GyroscopeData>().OrderByDescending(d => d.RecordTime).Take(count).ToListAsync();
    }

    // 获取最后一条陀螺仪数据
    public async Task<GyroscopeData> GetLastGyroscopeDataAsync()
    {
        // Returns null when the table is empty.
        return await _database.Table<GyroscopeData>().OrderByDescending(d => d.RecordTime).FirstOrDefaultAsync();
    }

    // 删除所有陀螺仪数据
    public async Task<int> DeleteAllGyroscopeDataAsync()
    {
        return await _database.DeleteAllAsync<GyroscopeData>();
    }

    #endregion

    #region 数据备份和恢复

    /// <summary>
    /// 获取备份目录
    /// </summary>
    public static string GetBackupDirectory()
    {
        var appDataDir = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
        var backupDir = Path.Combine(appDataDir, "Backups");
        // Creates the Backups folder on demand so callers can write into it directly.
        if (!Directory.Exists(backupDir))
        {
            Directory.CreateDirectory(backupDir);
        }
        return backupDir;
    }

    /// <summary>
    /// 备份数据库（文件名为LiangLiaoMe_backup_yyyyMMdd_HHmmss.db3）
    /// </summary>
    /// <returns>备份文件路径</returns>
    public async Task<string> BackupDatabaseAsync()
    {
        // Copies the live file while the connection stays open; the name has one-second
        // resolution, so a second backup within the same second gets the same name and File.Copy
        // throws because overwrite is false.
        try
        {
            // 获取数据库文件路径
            var dbPath = _database.DatabasePath;

            // 获取备份目录
            var backupDir = GetBackupDirectory();

            // 生成备份文件名
            var backupFileName = $"LiangLiaoMe_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db3";
            
            // 备份文件路径
            var backupPath = Path.Combine(backupDir, backupFileName);

            // 复制数据库文件
            File.Copy(dbPath, backupPath, false);

            // Full path of the copy, usable later with RestoreDatabaseAsync or DeleteBackupFile.
            return backupPath;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 恢复数据库
    /// </summary>
    /// <param name="backupFilePath">备份文件路径</param>
    /// <returns>是否恢复成功</returns>
    public async Task<bool> RestoreDatabaseAsync(string backupFilePath)
    {
        try
        {
            // 检查备份文件是否存在
            if (!File.Exists(backupFilePath))
            {
                // Thrown before the connection is closed, so a missing backup file leaves the
                // current database untouched.
                throw new FileNotFoundException("备份文件不存在");
            }

            // 获取当前数据库文件路径
            var dbPath = _database.DatabasePath;

            // 关闭当前数据库连接
            await _database.CloseAsync();

            // 临时备份当前数据库
            var tempBackupPath = dbPath + ".temp";
            // Removes a leftover .temp file, because the copy below does not overwrite and would
            // throw on an existing file.
            if (File.Exists(tempBackupPath))
            {
                File.Delete(tempBackupPath);
            }
            // Safety copy of the current database, used by the inner catch to roll back.
            File.Copy(dbPath, tempBackupPath);

            try
            {
                // 复制备份文件到数据库路径
                File.Copy(backupFilePath, dbPath, true);

                // 验证恢复的数据库表结构
                var tableInfo = await _database.GetTableInfoAsync(nameof(SmsHistory));
                // An empty column list means no SmsHistory table exists in the restored file,
                // which is treated as a failed restore.
                if (tableInfo == null || tableInfo.Count == 0)
                {
                    throw new Exception("数据库恢复后表结构不完整");
                }

                // 删除临时备份
                if (File.Exists(tempBackupPath))
                {
                    File.Delete(tempBackupPath);
                }

                return true;
            }
            catch (Exception)
            {
                // 恢复失败，还原原始数据库
                if (File.Exists(tempBackupPath))
                {
                    // Puts the safety copy back over the database path, then rethrows so the
                    // caller sees the failure that caused the rollback.
                    File.Copy(tempBackupPath, dbPath, true);
                    File.Delete(tempBackupPath);
                }
                throw;
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 获取所有备份文件
    /// </summary>
    /// <returns>备份文件列表</returns>
    public List<string> GetBackupFiles()
    {
        var backupDir = GetBackupDirectory();
        if (!Directory.Exists(backupDir))
        {
            return new List<string>();
        }

        // Only files that match the backup naming pattern are listed; they are then sorted newest
        // first by file creation time, not by the timestamp in the name.
        var backupFiles = Directory.GetFiles(backupDir, "LiangLiaoMe_backup_*.db3");
        
        // 按文件创建时间降序排序
        Array.Sort(backupFiles, (a, b) => 
            File.GetCreationTime(b).CompareTo(File.GetCreationTime(a)));

        return backupFiles.ToList();
    }

    /// <summary>
    /// 删除备份文件
    /// </summary>
    /// <param name="backupFilePath">备份文件路径</param>
    /// <returns>是否删除成功</returns>
    public bool DeleteBackupFile(string backupFilePath)
    {
        try
        {
            // Returns false when the file does not exist; errors from deleting it propagate to the
            // caller.
            if (File.Exists(backupFilePath))
            {
                File.Delete(backupFilePath);
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            throw;
        }
    }

    #endregion
}
