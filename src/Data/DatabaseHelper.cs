/*
 * Lazily builds one shared DatabaseService over a database file in the app data directory;
 * Initialize only reads the Database property so that creation happens early.
 */
using System.IO;

namespace liangleme.Data;

public static class DatabaseHelper
{
    private static DatabaseService _databaseService;

    public static DatabaseService Database
    {
        get
        {
            // Constructing the service creates its tables synchronously, so the first access
            // blocks until that is done.
            if (_databaseService == null)
            {
                _databaseService = new DatabaseService(GetDatabasePath());
            }

            return _databaseService;
        }
    }

    private static string GetDatabasePath()
    {
        // 获取应用的数据目录
        var appDataDirectory = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
        return Path.Combine(appDataDirectory, "LiangLiaoMe.db3");
    }

    // 初始化数据库
    public static void Initialize()
    {
        // 确保数据库已初始化
        _ = Database; // 触发数据库的初始化
    }
}
