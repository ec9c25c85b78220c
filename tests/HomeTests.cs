/*
 * Tests for the Home page: the first launch's guide, permission requests and name prompt; starting
 * and stopping monitoring; battery mode alerts; and the test SMS with its history.
 * Phones.FirstLaunch answers the guide and the three permission requests in turn, and tests reach
 * the page's outcomes through printed lines such as ">> SERVICE", ">> WORK" and ">> NOTIFY".
 * Device collects what the page started or posted, for checks that no output line shows.
 */
using liangleme.Data;

namespace liangleme.Tests;

public class HomeTests
{
    [Fact]
    public void FirstLaunchAsksGuidePermissionsAndNameAndTheSecondAsksNothing()
    {
        // The manufacturer is cleared so that this launch runs with no brand set.
        Environment.SetEnvironmentVariable("PHONE_MANUFACTURER", null);
        var folder = Phones.NewFolder();
        // capture: true keeps printed output for Take, which returns what the launch printed
        // before the first command.
        var phone = Phone.Start(folder, capture: true);
        Assert.Contains("?? ALERT 权限指南", phone.Take());
        // After the guide, the permissions come in a fixed order: Sensors, then Sms, then
        // PostNotifications, and then the name prompt.
        Assert.Contains("?? PERMISSION Sensors | 允许 / 拒绝", phone.Run("确定"));
        Assert.Contains("?? PERMISSION Sms", phone.Run("允许"));
        Assert.Contains("?? PERMISSION PostNotifications", phone.Run("允许"));
        Assert.Contains("?? PROMPT 设置用户名", phone.Run("允许"));
        // The name is typed with surrounding spaces, and it is stored trimmed.
        var home = phone.Run("  小明 ");
        Assert.Contains("Button: 管理联系人", home);
        Assert.Contains("    服务未运行", home);
        Assert.Equal("小明", Phones.Setting("UserName"));

        phone.Stop();
        // A second start on the same folder finds the stored name and asks nothing.
        phone = Phone.Start(folder, capture: true);
        var second = phone.Take();
        Assert.DoesNotContain("??", second);
        Assert.Contains("Button: 管理联系人", second);
    }

    [Fact]
    public void ReturningHomeWithAPermissionDeniedOffersTheSettings()
    {
        // Sensors are allowed, Sms is denied, and notifications are allowed.
        var phone = Phones.FirstLaunch(permissions: new[] { "允许", "拒绝", "允许" });
        phone.Run("tap 管理联系人");
        // Coming back to Home from another page re-checks permissions and alerts about the denied
        // one.
        Assert.Contains("?? ALERT 权限提示", phone.Run("back"));
        Assert.Contains("?? ALERT 权限提示 | 部分权限未授予，可能影响应用功能。 | 前往设置 / 取消", phone.Run("确定"));
        Assert.Contains(">> ACTIVITY android.settings.APPLICATION_DETAILS_SETTINGS package:com.companyname.liangleme", phone.Run("前往设置"));
    }

    [Fact]
    public void StartMonitoringNeedsContactsAndPermissions()
    {
        // Sensors and Sms are denied, while notifications are allowed.
        var phone = Phones.FirstLaunch(permissions: new[] { "拒绝", "拒绝", "允许" });
        // The contact check comes before the permission check: with no contacts, only the hint
        // shows.
        Assert.Contains("?? ALERT 提示 | 请先添加紧急联系人", phone.Run("tap 开启监测"));
        phone.Run("确定");

        Phones.AddContact("张三", "13800000001");
        // The alert lists each denied permission. The \\n appears as text in the printed line.
        Assert.Contains("?? ALERT 权限不足 | 启动监测需要以下权限：\\n传感器权限\\n短信权限\\n\\n是否前往设置页面开启？ | 前往设置 / 取消",
            phone.Run("tap 开启监测"));
        Assert.Contains(">> ACTIVITY android.settings.APPLICATION_DETAILS_SETTINGS package:com.companyname.liangleme", phone.Run("前往设置"));
        // Going to settings starts no service.
        Assert.Empty(Device.Services);
    }

    [Fact]
    public void StartMonitoringStartsTheServiceWithTheStoredValuesAndSchedulesItsWorker()
    {
        var phone = Phones.FirstLaunch();
        Phones.AddContact("张三", "13800000001");
        var started = phone.Run("tap 开启监测");
        // Threshold 0.1 and Timeout 60 are the values a new database gives the service.
        Assert.Contains(">> SERVICE START GyroscopeService | Threshold=0.1, Timeout=60", started);
        Assert.Contains(">> WORK ENQUEUE GyroscopeWorker", started);
        Assert.Contains(">> NOTIFY 1 ", started);
        Assert.Contains("?? ALERT 提示 | 服务已启动", started);
        Assert.Contains("    服务运行中", phone.Run("确定"));

        // The worker finds the service running and leaves it alone.
        Assert.DoesNotContain(">> SERVICE START", phone.Run("work"));
    }

    [Fact]
    public void StopMonitoringStopsTheServiceClearsNotificationsAndCancelsTheWorker()
    {
        var phone = Phones.FirstLaunch();
        Phones.AddContact("张三", "13800000001");
        phone.RunAll("tap 开启监测", "确定");
        // Tapping 长按停止 asks for confirmation, and 是 confirms it.
        Assert.Contains("?? ALERT 停止服务", phone.Run("tap 长按停止"));
        var stopped = phone.Run("是");
        Assert.Contains(">> WORK CANCEL GyroscopeWorker", stopped);
        Assert.Contains(">> SERVICE STOP GyroscopeService", stopped);
        Assert.Contains(">> NOTIFY-CANCEL all", stopped);
        Assert.Contains("    服务未运行", phone.Run("确定"));
        // The stop clears every notification from the shade.
        Assert.Empty(Device.Shade);
        // With the worker cancelled, a later work run does not start the service again.
        Assert.DoesNotContain(">> SERVICE START", phone.Run("work"));
    }

    [Fact]
    public void BatteryModeChangesAreAnnounced()
    {
        var phone = Phones.FirstLaunch();
        Assert.Contains("?? ALERT 低电量提醒", phone.Run("battery 0.15 discharging"));
        phone.Run("确定");
        // Going back up to 0.8 while discharging leaves low battery mode with its own alert.
        Assert.Contains("?? ALERT 提示 | 设备电量恢复正常，应用已退出低电量模式", phone.Run("battery 0.8 discharging"));
        phone.Run("确定");
        // Under 10% the default low-battery auto mode turns power saving on, announced as low battery too.
        Assert.Contains("?? ALERT 低电量提醒", phone.Run("battery 0.05 discharging"));
        Assert.Equal(Services.BatteryMode.PowerSaving, Services.BatteryService.CurrentMode);
    }

    [Fact]
    public void StoredPowerSavingIsInEffectFromTheStart()
    {
        Phones.FirstLaunch().Stop();
        Phones.Setting("PowerSavingMode", "True");
        // The app restarts on the folder from the first launch, with power saving already stored.
        var phone = Phone.Start(Device.DataFolder, capture: true);
        // Announced once, unless the setting was read before Home began to listen.
        if (phone.Take().Contains("?? ALERT 低电量提醒"))
            phone.Run("确定");
        // Power saving is already on, so low battery at 0.15 brings no new alert.
        Assert.DoesNotContain("?? ALERT", phone.Run("battery 0.15 discharging"));
        Assert.Equal(Services.BatteryMode.PowerSaving, Services.BatteryService.CurrentMode);
    }

    [Fact]
    public void TestSmsGoesToEveryContactAndShowsInTheHistory()
    {
        var phone = Phones.FirstLaunch();
        Phones.AddContact("张三", "13800000001");
        Phones.AddContact("李四", "13800000002");
        var sent = phone.Run("tap 发送测试短信");
        // Every contact gets its own SMS, each beginning with [测试].
        Assert.Contains(">> SMS 13800000001 | [测试]", sent);
        Assert.Contains(">> SMS 13800000002 | [测试]", sent);
        // The totals count 2 sent and 0 failed, one for each contact.
        Assert.Contains("?? ALERT 提示 | 测试短信发送完成\\n成功: 2 条\\n失败: 0 条", sent);
        phone.Run("确定");
        var history = phone.Run("tap 📨");
        Assert.Contains("== 短信记录 ==", history);
        Assert.Contains("| 13800000002 | [测试] 这是一条测试消息", history);
        Assert.Contains("| 发送成功 | 测试短信", history);
    }

    [Fact]
    public void SmsHistoryListsNewestFirstWithFailuresAndOpensEmpty()
    {
        var phone = Phones.FirstLaunch();
        var empty = phone.Run("tap 📨");
        Assert.Contains("== 短信记录 ==", empty);
        Assert.DoesNotContain("Row:", empty);
        phone.Run("back");

        var db = DatabaseHelper.Database;
        // The first record leaves Status at its default and is listed as 发送失败.
        db.AddSmsHistoryAsync(new SmsHistory { SendTime = new DateTime(2026, 1, 1, 8, 0, 0), RecipientNumber = "13800000001", Content = "紧急短信发送失败" }).Wait();
        db.AddSmsHistoryAsync(new SmsHistory { SendTime = new DateTime(2026, 1, 2, 8, 0, 0), RecipientNumber = "13800000002", Content = "我是小明", Status = true }).Wait();
        var rows = phone.Run("tap 📨").Split('\n').Where(l => l.Contains("Row:")).ToList();
        Assert.Equal(2, rows.Count);
        // The later SendTime comes first, so the history is newest first.
        Assert.Contains("2026-01-02 08:00:00 | 13800000002 | 我是小明 | 发送成功", rows[0]);
        Assert.Contains("2026-01-01 08:00:00 | 13800000001 | 紧急短信发送失败 | 发送失败", rows[1]);
    }

    [Fact]
    public void HomeOpensContactsSettingsAndHistory()
    {
        var phone = Phones.FirstLaunch();
        Assert.Contains("== 联系人管理 ==", phone.Run("tap 管理联系人"));
        phone.Run("back");
        Assert.Contains("== 设置 ==", phone.Run("tap ⚙️"));
        Assert.Contains("Button: 管理联系人", phone.Run("back"));
        Assert.Contains("== 短信记录 ==", phone.Run("tap 📨"));
    }
}
