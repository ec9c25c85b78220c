/*
 * Checks DatabaseService on its own, against a fresh database file in a new folder for each test.
 * It verifies that adding or updating a primary contact leaves only one primary, that contacts
 * come back ordered by SortOrder, and that a setting keeps a single row per key and falls back to
 * the given default when absent.
 */
using liangleme.Data;
using Contact = liangleme.Data.Contact;

namespace liangleme.Tests;

public class DataTests
{
    static DatabaseService NewDatabase()
    {
        var folder = Phones.NewFolder();
        Directory.CreateDirectory(folder);
        return new DatabaseService(Path.Combine(folder, "LiangLiaoMe.db3"));
    }

    [Fact]
    public async Task AddingOrUpdatingAPrimaryContactLeavesOnePrimary()
    {
        var db = NewDatabase();
        await db.AddContactAsync(new Contact { Name = "张三", PhoneNumber = "13800000001", IsPrimary = true, SortOrder = 2 });
        // Both contacts are added as primary. Only the later one, 李四, stays primary, and its
        // SortOrder of 1 lists it first.
        await db.AddContactAsync(new Contact { Name = "李四", PhoneNumber = "13800000002", IsPrimary = true, SortOrder = 1 });
        var contacts = await db.GetAllContactsAsync();
        Assert.Equal(new[] { "李四", "张三" }, contacts.Select(c => c.Name));
        Assert.Equal("李四", (await db.GetPrimaryContactAsync()).Name);

        var first = contacts.Single(c => c.Name == "张三");
        first.IsPrimary = true;
        // Setting 张三 primary through an update takes the flag from 李四.
        await db.UpdateContactAsync(first);
        Assert.Equal(new[] { "张三" }, (await db.GetAllContactsAsync()).Where(c => c.IsPrimary).Select(c => c.Name));
    }

    [Fact]
    public async Task SettingsKeepOneRowPerKeyAndFallBackToTheDefault()
    {
        var db = NewDatabase();
        Assert.Equal("60", await db.GetSettingAsync("DetectionInterval", "60"));
        await db.AddOrUpdateSettingAsync("DetectionInterval", "5");
        await db.AddOrUpdateSettingAsync("DetectionInterval", "10");
        Assert.Equal("10", await db.GetSettingAsync("DetectionInterval", "60"));
        // Two writes to the same key leave one row, so deleting the key removes exactly 1.
        Assert.Equal(1, await db.DeleteSettingAsync("DetectionInterval"));
    }
}
