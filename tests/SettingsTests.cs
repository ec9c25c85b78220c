/*
 * Tests for the settings page, with elements addressed by number as the header lists them. The
 * tests check the defaults a new database shows, that each value typed or picked is stored
 * (intervals in seconds) and shown again after the page reopens, that out-of-range input gives a
 * hint and is not kept, and what the test SMS, settings screens and backups do. AnswerAll clears
 * the alerts that some steps raise, including those the Home page posts when the battery mode
 * changes.
 */
using Microsoft.Maui.ApplicationModel;

namespace liangleme.Tests;

// Settings page elements by number: [1] theme, [2] name, [3] sensitivity, [4] threshold, [5]/[6] detection
// interval and unit, [7]/[8] reminder interval and unit, [9] max reminders, [10] night mode, [11]/[12] its start
// and end, [13]-[19] Monday to Sunday, [20] reminder mode, [21] SMS template, [22] SMS delay, [23] test SMS,
// [24] power saving, [25] low-battery auto, [26] battery settings, [27] auto-start, [28] app settings.
public class SettingsTests
{
    /// <summary>Answers 确定 to each alert that is open; returns all that was printed meanwhile.</summary>
    static string AnswerAll(Phone phone, string output)
    {
        var all = "";
        // Only the output of each 确定 is collected, not the output passed in, so it returns empty
        // when no alert was open.
        while (output.Contains("?? ALERT "))
            all += output = phone.Run("确定");
        return all;
    }

    [Fact]
    public void OpeningANewDatabaseShowsTheDefaults()
    {
        var phone = Phones.FirstLaunch();
        var screen = phone.Run("tap ⚙️");
        foreach (var line in new[]
        {
            "[1] Picker(选择主题): 跟随系统", "[2] Entry(请输入您的姓名): 小明", "[3] Picker(选择敏感度): 中", "[4] Entry(0.1): 0.1",
            "[5] Entry(60): 24", "[6] Picker(单位): 小时", "[7] Entry(30): 30", "[8] Picker(单位): 分钟", "[9] Entry(3): 3",
            "[10] Switch: off", "[11] Time: 22:00:00", "[12] Time: 07:00:00", "[13] Check: on", "[19] Check: on",
            "[20] Picker(选择提醒方式): 震动+铃声", "[21] Editor(输入短信模板，支持变量：{ContactName}, {InactivityDuration}, {CurrentTime}): 一条重要通知，我是#用户名",
            "[22] Entry(30): 30", "[24] Switch: off", "[25] Switch: on", "    设备品牌：谷歌"
        })
            Assert.Contains(line, screen);
        // Opening the page leaves the threshold unwritten: only a change of sensitivity by the user sets it.
        Assert.Equal("(none)", Phones.Setting("Threshold"));
    }

    [Fact]
    public void ThemeIsAppliedAndSelectedAgain()
    {
        var phone = Phones.FirstLaunch();
        phone.RunAll("tap ⚙️", "pick 1 深色模式");
        // Picking 深色模式 sets the app's theme to dark at once.
        Assert.Equal(AppTheme.Dark, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);
        phone.Run("back");
        Assert.Contains("[1] Picker(选择主题): 深色模式", phone.Run("tap ⚙️"));
        phone.Run("pick 1 浅色模式");
        Assert.Equal(AppTheme.Light, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);
        // Following the system pins no theme of its own.
        phone.Run("pick 1 跟随系统");
        Assert.Equal(AppTheme.Unspecified, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);
    }

    [Fact]
    public void EachSettingIsSavedAndShownAgain()
    {
        var phone = Phones.FirstLaunch();
        phone.RunAll("tap ⚙️", "type 2 小红", "pick 3 低");
        // Picking sensitivity 低 writes threshold 0.5. The value typed next at [4] replaces it with
        // 0.33.
        Assert.Equal("0.5", Phones.Setting("Threshold"));
        // Switching the reminder unit to hours with 30 still entered would give 30 hours, over the
        // 24-hour limit, so the alert is answered. Typing 2 then gives 2 hours.
        phone.RunAll("type 4 0.33", "pick 6 秒", "type 5 5", "pick 8 小时", "确定", "type 7 2", "type 9 5", "pick 20 仅震动",
            "type 21 我是#用户名，{ContactName}请注意", "type 22 60");
        Assert.Contains("?? ALERT 提示 | 已启用夜间模式", phone.Run("toggle 10"));
        phone.RunAll("确定", "time 11 21:30", "time 12 06:15", "toggle 19");
        // Power saving is a battery mode change too, which the Home page announces as well.
        var powerSaving = phone.Run("toggle 24");
        // The message may come from the settings page or from Home's battery announcement, so both
        // outputs are searched.
        Assert.Contains("已启用省电模式", powerSaving + AnswerAll(phone, powerSaving));
        phone.RunAll("toggle 25", "back");

        // The checks run on what is printed after the alerts that reopening raises are answered.
        var screen = AnswerAll(phone, phone.Run("tap ⚙️"));
        foreach (var line in new[]
        {
            "[2] Entry(请输入您的姓名): 小红", "[3] Picker(选择敏感度): 低", "[4] Entry(0.1): 0.33", "[5] Entry(60): 5",
            "[6] Picker(单位): 秒", "[7] Entry(30): 2", "[8] Picker(单位): 小时", "[9] Entry(3): 5", "[10] Switch: on",
            "[11] Time: 21:30:00", "[12] Time: 06:15:00", "[18] Check: on", "[19] Check: off", "[20] Picker(选择提醒方式): 仅震动",
            "): 我是#用户名，{ContactName}请注意", "[22] Entry(30): 60", "[24] Switch: on", "[25] Switch: off"
        })
            Assert.Contains(line, screen);
        // 5 seconds is stored as 5, and 2 hours as 2 × 3600 = 7200.
        Assert.Equal(("5", "7200", "0.33"), (Phones.Setting("DetectionInterval"), Phones.Setting("ReminderInterval"), Phones.Setting("Threshold")));
    }

    [Fact]
    public void WeekdaysStayAsTickedAcrossReopeningsAndStarts()
    {
        var phone = Phones.FirstLaunch();
        // Tuesday [14] and Saturday [18] are unticked. The page is then reopened twice, so loading
        // it again must not change the ticks.
        phone.RunAll("tap ⚙️", "toggle 14", "toggle 18", "back", "tap ⚙️", "back", "tap ⚙️", "back");
        phone.Stop();
        phone = Phone.Start(Device.DataFolder, capture: true);
        var screen = phone.RunAll("tap ⚙️", "back", "tap ⚙️");
        foreach (var line in new[] { "[13] Check: on", "[14] Check: off", "[15] Check: on", "[18] Check: off", "[19] Check: on" })
            Assert.Contains(line, screen);
        // Counts rows straight from the SQLite file to show the weekday setting is kept as one
        // row.
        using var db = new SQLite.SQLiteConnection(Path.Combine(Device.DataFolder, "LiangLiaoMe.db3"));
        Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM Settings WHERE Key = ?", "NightModeWeekdays"));
        // Monday is 1 and Sunday is 7, so without 2 and 6 the list is "1,3,4,5,7".
        Assert.Equal("1,3,4,5,7", Phones.Setting("NightModeWeekdays"));
    }

    [Fact]
    public void WithNoWeekdayTheWholePageLoadsAndNightModeDoesNotPause()
    {
        var phone = Phones.FirstLaunch();
        Phones.AddContact("张三", "13800000001");
        foreach (var (key, value) in ServiceTests.NightNow())
            Phones.Setting(key, value);
        AnswerAll(phone, phone.Run("tap ⚙️"));
        // Unticking all seven days leaves night mode on but with no day to apply to.
        phone.RunAll("toggle 13", "toggle 14", "toggle 15", "toggle 16", "toggle 17", "toggle 18", "toggle 19", "back");
        var screen = AnswerAll(phone, phone.Run("tap ⚙️"));
        Assert.DoesNotContain("!! app error", screen);
        foreach (var line in new[] { "[13] Check: off", "[19] Check: off", "[20] Picker(选择提醒方式): 震动+铃声", "[22] Entry(30): 30", "[25] Switch: on" })
            Assert.Contains(line, screen);
        phone.Run("back");
        Phones.Setting("DetectionInterval", "5");
        phone.RunAll("tap 开启监测", "确定");
        // Monitoring still reminds after 6 seconds, so night mode with no weekday pauses nothing.
        Assert.Contains(ServiceTests.Reminder, phone.Run("wait 6"));
    }

    [Fact]
    public void OutOfRangeOrInvalidValuesGiveTheirHintAndAreNotSaved()
    {
        var phone = Phones.FirstLaunch();
        phone.Run("tap ⚙️");
        Assert.Contains("?? ALERT 提示 | 阈值应在0.01到1.0之间", phone.Run("type 4 1.5"));
        // The refused 1.5 is replaced by the previous 0.1 in the entry.
        Assert.Contains("[4] Entry(0.1): 0.1", phone.Run("确定"));
        Assert.Contains("?? ALERT 提示 | 请输入有效的阈值数值", phone.Run("type 4 abc"));
        // With the unit in hours, 241 is just over the 10-day limit of 240 hours.
        Assert.Contains("?? ALERT 提示 | 检测间隔应在5秒到10天之间", phone.RunAll("确定", "type 5 241"));
        // With the unit in minutes, 1441 is one over the 1440 in 24 hours.
        Assert.Contains("?? ALERT 提示 | 提醒间隔应在5秒到24小时之间", phone.RunAll("确定", "type 7 1441"));
        Assert.Contains("?? ALERT 提示 | 最大提醒次数应在1到10之间", phone.RunAll("确定", "type 9 0"));
        Assert.Contains("?? ALERT 提示 | 短信发送延迟应在5到120秒之间", phone.RunAll("确定", "type 22 121"));
        Assert.Contains("?? ALERT 提示 | 短信模板不能为空", phone.RunAll("确定", "type 21  "));
        var tooLong = new string('长', 141);
        // 141 characters is one over the 140-character limit.
        Assert.Contains("?? ALERT 提示 | 短信模板不能超过140个字符", phone.RunAll("确定", $"type 21 {tooLong}"));
        // A new unit is checked against the same ranges: 30 days and 30 hours are refused.
        Assert.Contains("?? ALERT 提示 | 检测间隔应在5秒到10天之间", phone.RunAll("确定", "type 5 30", "pick 6 天"));
        Assert.Contains("?? ALERT 提示 | 提醒间隔应在5秒到24小时之间", phone.RunAll("确定", "pick 8 小时"));
        phone.Run("确定");
        Assert.Equal(("30", "30"), (Phones.Setting("DetectionInterval"), Phones.Setting("ReminderInterval")));

        // The refused threshold, max reminders and SMS delay leave those keys unwritten.
        Assert.Equal(("(none)", "(none)", "(none)"), (Phones.Setting("Threshold"), Phones.Setting("MaxReminders"), Phones.Setting("SmsSendDelay")));
        // The refused 241 hours would be 241 × 3600 = 867600 seconds, and 1441 minutes would be
        // 86460, and neither was stored.
        Assert.NotEqual("867600", Phones.Setting("DetectionInterval"));
        Assert.NotEqual("86460", Phones.Setting("ReminderInterval"));
        // The over-long template is kept cut to its first 140 characters, even though the alert
        // was shown.
        Assert.Equal(tooLong[..140], Phones.Setting("SmsTemplate"));
    }

    [Fact]
    public void TestSmsChecksTheNumberThenSendsAndRecordsIt()
    {
        var phone = Phones.FirstLaunch();
        phone.Run("tap ⚙️");
        Assert.Contains("?? PROMPT 发送测试短信 | 请输入测试短信的接收号码： | 发送 / 取消", phone.Run("tap 发送测试短信"));
        // A number containing letters is refused before anything is sent.
        Assert.Contains("?? ALERT 提示 | 请输入有效的手机号码", phone.Run("0138-abc"));
        phone.RunAll("确定", "tap 发送测试短信");
        var sent = phone.Run("13800000008");
        Assert.Contains(">> SMS 13800000008 | [测试] 这是一条测试消息", sent);
        Assert.Contains("?? ALERT 提示 | 测试短信发送完成\\n成功: 1 条\\n失败: 0 条", sent);
        var history = Assert.Single(Data.DatabaseHelper.Database.GetAllSmsHistoryAsync().Result);
        // A test SMS is recorded with IsTest set, together with its recipient.
        Assert.True(history.Status && history.IsTest && history.RecipientNumber == "13800000008");
    }

    [Fact]
    public void SettingsScreensOpenAndAutoStartUsesTheBrandsOwnScreen()
    {
        var phone = Phones.FirstLaunch();
        phone.Run("tap ⚙️");
        Assert.Contains(">> ACTIVITY android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS package:com.companyname.liangleme", phone.Run("tap 26"));
        Assert.Contains(">> ACTIVITY android.settings.APPLICATION_DETAILS_SETTINGS package:com.companyname.liangleme", phone.Run("tap 28"));
        // On a Google phone, auto-start falls back to the app details screen.
        Assert.Contains(">> ACTIVITY android.settings.APPLICATION_DETAILS_SETTINGS package:com.companyname.liangleme", phone.Run("tap 27"));

        phone = Phones.FirstLaunch(manufacturer: "Xiaomi");
        var screen = phone.Run("tap ⚙️");
        Assert.Contains("    设备品牌：小米", screen);
        Assert.Contains("    小米手机适配指南：", screen);
        // On a Xiaomi phone, auto-start opens that brand's own management screen instead.
        Assert.Contains(">> ACTIVITY com.miui.securitycenter/com.miui.permcenter.autostart.AutoStartManagementActivity", phone.Run("tap 27"));
    }

    [Fact]
    public void BackupRestoreAndDeleteBackups()
    {
        var phone = Phones.FirstLaunch();
        Phones.AddContact("张三", "13800000001");
        phone.Run("tap ⚙️");
        Assert.Contains("?? ALERT 提示 | 开始备份数据，请稍候...", phone.Run("tap 立即备份"));
        Assert.Contains("?? ALERT 成功 | 数据备份完成", phone.Run("确定"));
        var listed = phone.Run("确定");
        // The backup file name carries an eight-digit date and a six-digit time, and the row shows
        // the time it was made.
        Assert.Matches(@"Row: LiangLiaoMe_backup_\d{8}_\d{6}\.db3 \| \d{4}-\d\d-\d\d \d\d:\d\d:\d\d", listed);
        // Restore stays disabled until a backup row is selected.
        Assert.Contains("Button: 恢复选中备份 (disabled)", listed);

        // 李四 is added after the backup, so the restore below must remove it.
        Phones.AddContact("李四", "13800000002");
        Assert.DoesNotContain("Button: 恢复选中备份 (disabled)", phone.Run("tap LiangLiaoMe_backup_"));
        Assert.Contains("?? ALERT 确认 | 恢复数据会覆盖当前所有数据，是否继续？ | 是 / 否", phone.Run("tap 恢复选中备份"));
        Assert.Contains("?? ALERT 成功 | 数据恢复完成", phone.RunAll("是", "确定"));
        phone.Run("确定");
        Assert.Equal(new[] { "张三" }, Phones.Contacts().Select(c => c.Name));

        phone.Run("tap LiangLiaoMe_backup_");
        Assert.Contains("?? ALERT 确认 | 确定要删除选中的备份吗？", phone.Run("tap 删除选中备份"));
        // 是 confirms deleting the selected backup, which leaves no backup files.
        Assert.Contains("?? ALERT 成功 | 备份删除完成", phone.Run("是"));
        Assert.DoesNotContain("Row: LiangLiaoMe_backup_", phone.Run("确定"));
        Assert.Empty(Data.DatabaseHelper.Database.GetBackupFiles());
    }
}
