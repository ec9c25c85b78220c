using liangleme.Data;
using Contact = liangleme.Data.Contact;

// The app holds static state, and each test starts its own phone: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace liangleme.Tests;

static class Phones
{
    public static string NewFolder() =>
        Path.Combine(Path.GetTempPath(), "liangleme-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A new phone through its first launch: the guide, the three permission requests answered in turn, then
    /// the name.
    /// </summary>
    public static Phone FirstLaunch(string manufacturer = "Google", bool gyroscope = true, params string[] permissions)
    {
        Environment.SetEnvironmentVariable("PHONE_MANUFACTURER", manufacturer);
        Environment.SetEnvironmentVariable("PHONE_GYROSCOPE", gyroscope ? null : "0");
        var phone = Phone.Start(NewFolder(), capture: true);
        var output = phone.Run("确定");
        foreach (var answer in permissions.Length > 0 ? permissions : new[] { "允许", "允许", "允许" })
            output = phone.Run(answer);
        if (output.Contains("?? ALERT 提示 | 部分权限未授予"))
            phone.Run("确定");
        phone.Run("小明");
        return phone;
    }

    public static void AddContact(string name, string number, bool primary = false, int sortOrder = 1) =>
        DatabaseHelper.Database.AddContactAsync(new Contact
        {
            Name = name, PhoneNumber = number, IsPrimary = primary, SortOrder = sortOrder
        }).Wait();

    public static void Setting(string key, string value) =>
        DatabaseHelper.Database.AddOrUpdateSettingAsync(key, value).Wait();

    public static string Setting(string key) => DatabaseHelper.Database.GetSettingAsync(key, "(none)").Result;

    public static List<Contact> Contacts() => DatabaseHelper.Database.GetAllContactsAsync().Result;

    /// <summary>Runs each line in turn and returns all that was printed.</summary>
    public static string RunAll(this Phone phone, params string[] lines) =>
        string.Concat(lines.Select(phone.Run));
}
