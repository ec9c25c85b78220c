/*
 * Tests for the contacts page, driven through a Phone by text commands, with each check made on
 * the printed screen or on the database. OnContactsPage runs a first launch, writes the given
 * contacts straight to the database and then taps 管理联系人, so the page loads rows that already
 * exist. Later commands answer the sheet, alert and prompt that each step opens, in the order the
 * page shows them. Phones.Contacts reads the stored result back.
 */
namespace liangleme.Tests;

public class ContactsTests
{
    static Phone OnContactsPage(out string screen, params (string Name, string Number, bool Primary, int Order)[] contacts)
    {
        var phone = Phones.FirstLaunch();
        // Each tuple is stored before the page opens, so the first screen shows every row at once.
        foreach (var c in contacts)
            Phones.AddContact(c.Name, c.Number, c.Primary, c.Order);
        screen = phone.Run("tap 管理联系人");
        return phone;
    }

    [Fact]
    public void ListShowsContactsInSortOrderWithTheStarOrTheEmptyHint()
    {
        OnContactsPage(out var empty);
        Assert.Contains("    无联系人", empty);

        // 张三 has order 2 and 李四 has order 1, so 李四 is listed first. Only the primary contact's row
        // ends with star.png, and the rows take element numbers [2] and [3].
        OnContactsPage(out var screen, ("张三", "13800000001", false, 2), ("李四", "13800000002", true, 1));
        Assert.Contains("[2] Row: 李四 | 13800000002 | star.png\n[3] Row: 张三 | 13800000001\n", screen);
        Assert.DoesNotContain("无联系人", screen);
    }

    [Fact]
    public void AddByHandSavesTrimmedValuesAndCancelOrBlankSavesNothing()
    {
        var phone = OnContactsPage(out _);
        Assert.Contains("?? SHEET 添加联系人 | 手动添加 / 从通讯录导入 / 取消", phone.Run("tap 添加"));
        // Name and number are entered padded with spaces. The saved row at 41 shows them trimmed.
        phone.RunAll("手动添加", "  王五 ", " 13800000003 ");
        Assert.Contains("?? ALERT 成功 | 联系人添加成功", phone.Run("设为主联系人"));
        Assert.Contains("Row: 王五 | 13800000003 | star.png", phone.Run("确定"));

        // Each run leaves the flow at a different step: cancel at the name, a blank name, cancel
        // at the number, an empty number, cancel at the primary question, and cancel on the sheet.
        // None of them stores a contact.
        phone.RunAll("tap 添加", "手动添加", "取消");
        phone.RunAll("tap 添加", "手动添加", "   ");
        phone.RunAll("tap 添加", "手动添加", "赵六", "取消");
        phone.RunAll("tap 添加", "手动添加", "赵六", "");
        phone.RunAll("tap 添加", "手动添加", "赵六", "13800000004", "取消");
        phone.RunAll("tap 添加", "取消");
        var contact = Assert.Single(Phones.Contacts());
        Assert.Equal(("王五", "13800000003", true), (contact.Name, contact.PhoneNumber, contact.IsPrimary));
    }

    [Fact]
    public void SetPrimaryLeavesExactlyOnePrimary()
    {
        var phone = OnContactsPage(out _, ("张三", "13800000001", true, 1), ("李四", "13800000002", false, 2));
        Assert.Contains("?? SHEET 联系人操作 | 编辑信息 / 设为主联系人 / 删除联系人 / 取消", phone.Run("tap 李四"));
        Assert.Contains("?? ALERT 成功 | 已将联系人设为主联系人", phone.Run("设为主联系人"));
        var screen = phone.Run("确定");
        Assert.Contains("Row: 张三 | 13800000001\n", screen);
        Assert.Contains("Row: 李四 | 13800000002 | star.png", screen);
        // The former primary 张三 loses its star, so exactly one contact stays primary.
        Assert.Equal(new[] { "李四" }, Phones.Contacts().Where(c => c.IsPrimary).Select(c => c.Name));
    }

    [Fact]
    public void DeleteAsksFirstAndCancelKeepsTheContact()
    {
        var phone = OnContactsPage(out _, ("张三", "13800000001", true, 1), ("李四", "13800000002", false, 2));
        phone.Run("tap 张三");
        Assert.Contains("?? ALERT 确认删除 | 确定要删除该联系人吗？ | 删除 / 取消", phone.Run("删除联系人"));
        // 取消 on the confirmation returns to the list with the contact still there.
        Assert.Contains("Row: 张三", phone.Run("取消"));
        phone.RunAll("tap 张三", "删除联系人");
        Assert.Contains("?? ALERT 成功 | 联系人已删除", phone.Run("删除"));
        Assert.DoesNotContain("张三", phone.Run("确定"));
        Assert.Equal(new[] { "李四" }, Phones.Contacts().Select(c => c.Name));
    }

    [Fact]
    public void EditFormSavesWhatWasEnteredAndRefusesABlankName()
    {
        var phone = OnContactsPage(out _, ("张三", "13800000001", false, 1), ("李四", "13800000002", true, 2));
        phone.Run("tap 张三");
        var form = phone.Run("编辑信息");
        Assert.Contains("== 编辑联系人 ==\n[1] Tool: 保存\n[2] Tool: 取消", form);
        Assert.Contains("Entry(联系人姓名): 张三", form);
        // Typing goes to entries by their placeholder, and toggling the switch makes the edited
        // contact primary.
        phone.RunAll("type 联系人姓名 张小三", "type 联系人号码 13900000009", "toggle Switch");
        Assert.Contains("?? ALERT 成功 | 联系人信息已更新", phone.Run("tap 保存"));
        var screen = phone.Run("确定");
        Assert.Contains("Row: 张小三 | 13900000009 | star.png", screen);
        // The trailing newline shows that 李四 has lost its star to the edited contact.
        Assert.Contains("Row: 李四 | 13800000002\n", screen);

        phone.RunAll("tap 李四", "编辑信息", "type 联系人姓名 王五");
        // Cancelling the form drops the typed name 王五 and returns to the list.
        Assert.Contains("== 联系人管理 ==", phone.Run("tap 取消"));
        phone.RunAll("tap 李四", "编辑信息", "type 联系人姓名  ");
        // A name made only of spaces is refused at save time, and nothing is written.
        Assert.Contains("?? ALERT 提示 | 请输入联系人姓名", phone.Run("tap 保存"));
        phone.Run("确定");
        Assert.Equal(new[] { "张小三", "李四" }, Phones.Contacts().Select(c => c.Name));
    }

    [Fact]
    public void ImportNeedsTheContactsPermission()
    {
        var phone = OnContactsPage(out _);
        phone.Run("addressbook 王五 13800000005");
        phone.RunAll("tap 添加", "从通讯录导入");
        // Answering 拒绝 to the contacts permission leads to an alert that offers the app's
        // settings.
        Assert.Contains("?? ALERT 权限不足 | 需要联系人读取权限才能导入联系人 | 前往设置 / 取消", phone.Run("拒绝"));
        Assert.DoesNotContain(">> ACTIVITY", phone.Run("取消"));
        // After the refusal, the next import goes straight to that alert, and 前往设置 opens the app
        // details screen.
        phone.RunAll("tap 添加", "从通讯录导入");
        Assert.Contains(">> ACTIVITY android.settings.APPLICATION_DETAILS_SETTINGS package:com.companyname.liangleme", phone.Run("前往设置"));
        Assert.Empty(Phones.Contacts());
    }

    [Fact]
    public void ImportSearchesTheAddressBookAndTakesTheFirstNumberOnce()
    {
        var phone = OnContactsPage(out _);
        // One address book entry has two numbers and one has none, and Latin names mix upper and
        // lower case.
        phone.RunAll("addressbook Zhao 13800000007", "addressbook 王五 13800000005 13900000005", "addressbook wang 13800000006", "addressbook 无号码");
        phone.RunAll("tap 添加");
        Assert.Contains("?? PERMISSION ContactsRead", phone.Run("从通讯录导入"));
        var list = phone.Run("允许");
        // Only the first number of 王五 is listed. The entry without a number still gets a row.
        Assert.Contains("== 选择联系人 ==\n[1] Tool: 取消\n[2] Search(搜索联系人...): \n[3] Row: wang | 13800000006\n[4] Row: Zhao | 13800000007\n[5] Row: 无号码\n[6] Row: 王五 | 13800000005", list);

        // The search ignores case, so WANG finds wang and leaves 王五 out.
        var found = phone.Run("type 搜索联系人 WANG");
        Assert.Contains("Row: wang", found);
        Assert.DoesNotContain("王五", found);
        // The search also matches numbers beyond the first: 1390 finds 王五 by 13900000005.
        Assert.Contains("Row: 王五", phone.Run("type 搜索联系人 1390"));
        Assert.Contains("?? ALERT 成功 | 联系人导入成功", phone.Run("tap 王五"));
        // The first contact imported becomes primary and gets the star.
        Assert.Contains("Row: 王五 | 13800000005 | star.png", phone.Run("确定"));

        phone.RunAll("tap 添加", "从通讯录导入");
        // Importing the same entry again is refused.
        Assert.Contains("?? ALERT 提示 | 该联系人已存在", phone.Run("tap 王五"));
        phone.RunAll("确定", "tap 添加", "从通讯录导入");
        Assert.Contains("?? ALERT 提示 | 选中的联系人没有电话号码", phone.Run("tap 无号码"));
        phone.RunAll("确定", "tap 添加", "从通讯录导入");
        Assert.Contains("== 联系人管理 ==", phone.Run("tap 取消"));
        // wang is imported as a second contact, and it is not made primary.
        phone.RunAll("tap 添加", "从通讯录导入", "tap wang", "确定");

        Assert.Equal(new[] { ("王五", "13800000005", true), ("wang", "13800000006", false) },
            Phones.Contacts().Select(c => (c.Name, c.PhoneNumber, c.IsPrimary)));
    }
}
