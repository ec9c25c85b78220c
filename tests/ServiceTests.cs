/*
 * Drives GyroscopeService in real time through wait, gyro, brightness, battery, press, kill and
 * work commands, and checks the notifications, SMS and sensor listeners it produces. Monitoring
 * sets a 5-second detection interval and any extra settings before tapping 开启监测, so the service
 * starts with them. Notification ids stay fixed across tests: 1 is the foreground status, 2 the
 * reminder, 3 a hardware or restart notice, 4 the SMS countdown and 5 the low-battery notice. The
 * wait lengths add up the service's stages with a little slack.
 */
using Android.Hardware;
using liangleme.Data;

namespace liangleme.Tests;

// The service runs on real timers: detection after 5 seconds (the shortest interval the settings allow), then
// 30 seconds to the SMS countdown and 30 more to the SMS.
public class ServiceTests
{
    /// <summary>
    /// Internal, so the settings tests can look for the same reminder.
    /// </summary>
    internal const string Reminder = ">> NOTIFY 2 Sports Monitoring Reminder - 警报 | ";
    const string Countdown = ">> NOTIFY 4 Sports Monitoring Reminder - 紧急短信即将发送 | 30秒后将发送紧急短信，点击取消发送 | 取消发送";

    /// <summary>A phone with two contacts that starts monitoring from the Home page.</summary>
    static Phone Monitoring(out string started, bool gyroscope = true, params (string Key, string Value)[] settings)
    {
        var phone = Phones.FirstLaunch(gyroscope: gyroscope);
        // 张三 is primary with the default order 1, and 李四 is second with order 2.
        Phones.AddContact("张三", "13800000001", primary: true);
        Phones.AddContact("李四", "13800000002", sortOrder: 2);
        // This is written before the start, so the service starts with Timeout=5.
        Phones.Setting("DetectionInterval", "5");
        foreach (var (key, value) in settings)
            Phones.Setting(key, value);
        started = phone.Run("tap 开启监测");
        Assert.Contains("服务运行中", phone.Run("确定"));
        return phone;
    }

    [Fact]
    public void StartPostsTheForegroundNotificationAndListensAtTheBatteryAdjustedRate()
    {
        var phone = Phones.FirstLaunch();
        phone.RunAll("battery 0.8 charging", "确定");
        Phones.AddContact("张三", "13800000001");
        var started = phone.Run("tap 开启监测");
        // The battery was set to 0.8 and charging before the start, and the charging alert was
        // answered.
        Assert.Contains(">> NOTIFY 1 Sports Monitoring Reminder - 紧急监测 | 陀螺仪已启动，异常时将触发提醒", started);
        // Charging samples one step faster than the normal rate.
        Assert.Equal(SensorDelay.Ui, Assert.Single(Device.SensorListeners).Delay);
    }

    [Fact]
    public void WithoutAGyroscopeTheBrightnessFallbackReminds()
    {
        var phone = Monitoring(out var started, gyroscope: false);
        Assert.Contains(">> NOTIFY 3 Sports Monitoring Reminder - 硬件错误 | 无法访问陀螺仪传感器，已切换到备用检测模式：屏幕亮度+静置时长", started);
        // Without a gyroscope, no sensor listener is registered.
        Assert.Empty(Device.SensorListeners);
        // The inactivity countdown runs without a sensor too, and its reminder leads to the SMS countdown; beside
        // it the fallback reminds once the brightness (0..255 on the phone) has stayed low for 30 seconds.
        Assert.Contains(Reminder, phone.Run("wait 6"));
        phone.Run("brightness 0.05");
        Assert.DoesNotContain(Reminder, phone.Run("wait 29"));
        Assert.Contains(Reminder + "长时间未检测到移动，需要帮助吗？", phone.Run("wait 12"));
    }

    [Fact]
    public void MovementRestartsTheCountdownAndClearsRemindersAndTheSmsCountdown()
    {
        var phone = Monitoring(out _);
        // 37 seconds is 5 to the reminder plus 30 to the countdown, with 2 to spare.
        Assert.Contains(Countdown, phone.Run("wait 37"));
        // 0.2 on one axis is above the 0.1 threshold, so this counts as movement and cancels
        // notifications 2 and 4.
        var moved = phone.Run("gyro 0 0.2 0");
        Assert.Contains(">> NOTIFY-CANCEL 2", moved);
        Assert.Contains(">> NOTIFY-CANCEL 4", moved);
        Assert.Contains(Reminder, phone.Run("wait 6"));
        phone.Run("gyro 0 0 -0.2");
        // The second movement restarted the countdown, so 30 more seconds bring no SMS.
        Assert.DoesNotContain(">> SMS", phone.Run("wait 30"));
        Assert.Empty(Device.Outbox);
    }

    [Fact]
    public void InactivityRemindsThenCountsDownThenTextsEveryContactFromTheTemplate()
    {
        // Longer than one SMS once filled in.
        const string Tail = "，请尽快打电话或者来家里确认一下我的身体状况，如果联系不上请直接拨打急救电话。";
        // #用户名 becomes the user's name, and the braced variables are filled in for each contact.
        var phone = Monitoring(out _, settings: ("SmsTemplate", "我是#用户名，{ContactName}，已{InactivityDuration}未活动，{CurrentTime}" + Tail));
        // 0.05 on every axis is under the 0.1 threshold, so the reading is not movement and the
        // countdown goes on.
        Assert.DoesNotContain(Reminder, phone.Run("gyro 0.05 0.05 0.05"));
        Assert.Contains(Reminder + "长时间未检测到移动，需要帮助吗？ | 确认安全 / 延长10分钟", phone.Run("wait 6"));
        Assert.Contains(Countdown, phone.Run("wait 31"));
        // 6 + 31 + 33 = 70 seconds after the start, so the duration reads 0小时1分钟 and some seconds.
        var sent = phone.Run("wait 33");
        Assert.Matches(@">> SMS 13800000001 \| 我是小明，张三，已0小时1分钟\d+秒未活动，\d{4}-\d\d-\d\d \d\d:\d\d:\d\d" + Tail, sent);
        Assert.Matches(@">> SMS 13800000002 \| 我是小明，李四，已0小时1分钟\d+秒未活动", sent);
        var history = DatabaseHelper.Database.GetAllSmsHistoryAsync().Result;
        // Each of the two contacts is recorded as a successful, non-test SMS.
        Assert.Equal(2, history.Count(h => h.Status && !h.IsTest));
    }

    [Fact]
    public void ReachingTheMaxReminderCountMakesTheReminderStrong()
    {
        // With MaxReminders 1, the first reminder is already the strong one.
        var phone = Monitoring(out _, settings: ("MaxReminders", "1"));
        Assert.Contains(Reminder + "紧急：长时间未检测到移动！请立即确认安全，否则将发送紧急短信！", phone.Run("wait 7"));
        // Shade is indexed by notification id. The strong reminder has a full-screen intent and
        // its own channel.
        var strong = Device.Shade[2];
        Assert.NotNull(strong.FullScreenIntent);
        Assert.Equal("gyroscope_strong_alert_channel", strong.ChannelId);
    }

    [Fact]
    public void LowBatteryPostsTheSmsDisabledNoticeInsteadOfTheSms()
    {
        var phone = Monitoring(out _);
        phone.RunAll("battery 0.15 discharging", "确定");
        // At the point where the countdown would come, low battery posts notice 5 instead, and no
        // SMS is sent.
        var notice = phone.Run("wait 38");
        Assert.Contains(">> NOTIFY 5 Sports Monitoring Reminder - 低电量模式 | 设备电量偏低，为了节省电量，短信发送功能已禁用，仅保留本地提醒", notice);
        Assert.DoesNotContain(">> NOTIFY 4", notice);
        Assert.Empty(Device.Outbox);
    }

    [Fact]
    public void ConfirmingSafetyFromTheReminderEndsTheAlert()
    {
        var phone = Monitoring(out _);
        phone.Run("wait 6");
        // The reminder's 确认安全 action reaches the service as a start command carrying
        // USER_CONFIRMED_SAFE.
        var confirmed = phone.Run("press 2 确认安全");
        Assert.Contains(">> SERVICE START GyroscopeService | action=USER_CONFIRMED_SAFE", confirmed);
        Assert.Contains(">> NOTIFY 1 Sports Monitoring Reminder - 紧急监测 | 安全已确认，继续监测", confirmed);
        var later = phone.Run("wait 31");
        Assert.DoesNotContain(">> NOTIFY 4", later);
        // The countdown starts again, so a phone that still lies still is reminded again.
        Assert.Contains(Reminder, later);
    }

    [Fact]
    public void ExtendingPushesTheCountdownByTenMinutes()
    {
        var phone = Monitoring(out _);
        phone.Run("wait 6");
        Assert.Contains(">> NOTIFY 1 Sports Monitoring Reminder - 紧急监测 | 检测已延长10分钟", phone.Run("press 2 延长10分钟"));
        // Seven seconds would have been past the 5-second interval, so the extension holds here.
        Assert.DoesNotContain(Reminder, phone.Run("wait 7"));
        // The extension holds for that countdown only: after movement the interval is 5 seconds again.
        phone.Run("gyro 0.3 0 0");
        Assert.Contains(Reminder, phone.Run("wait 6"));
    }

    [Fact]
    public void CancellingFromTheCountdownStopsTheSms()
    {
        var phone = Monitoring(out _);
        phone.Run("wait 37");
        // The countdown notification's 取消发送 action ends that countdown without an SMS.
        Assert.Contains(">> NOTIFY 1 Sports Monitoring Reminder - 紧急监测 | 紧急短信发送已取消", phone.Run("press 4 取消发送"));
        var later = phone.Run("wait 31");
        Assert.DoesNotContain(">> SMS", later);
        Assert.Contains(Reminder, later);
    }

    [Fact]
    public void ShakingWhileAReminderIsOutConfirmsSafety()
    {
        // Under the threshold on every axis, so no reading counts as movement, but a magnitude above 1.5.
        var phone = Monitoring(out _, settings: ("Threshold", "1.0"));
        Assert.Contains(Reminder, phone.Run("wait 6"));
        // Ten readings are sent in a row while the reminder is out.
        var shaken = phone.RunAll(Enumerable.Repeat("gyro 0.9 0.9 0.9", 10).ToArray());
        Assert.Contains(">> NOTIFY-CANCEL 2", shaken);
        Assert.Contains(">> NOTIFY 1 Sports Monitoring Reminder - 紧急监测 | 检测到晃动，已确认安全，继续监测", shaken);
        // After the shake the countdown runs again, so a reminder follows in 6 seconds.
        Assert.Contains(Reminder, phone.Run("wait 6"));
    }

    [Fact]
    public void TheWorkerRestartsAKilledServiceFromTheStoredValues()
    {
        var phone = Monitoring(out var started);
        Assert.Contains(">> SERVICE START GyroscopeService | Threshold=0.1, Timeout=5", started);
        // kill stops the service as if the system had ended it.
        Assert.Contains(">> SERVICE STOP GyroscopeService", phone.Run("kill"));
        var restarted = phone.Run("work");
        // On restart, the worker rebuilds the extras from storage: ContactNumber is empty, and
        // Threshold may carry extra digits.
        Assert.Matches(@">> SERVICE START GyroscopeService \| ContactNumber=, Threshold=0\.1\d*, Timeout=5", restarted);
        Assert.Contains(">> NOTIFY 3 Sports Monitoring Reminder - 服务已重启 | 紧急监控服务已自动重启", restarted);
        // Once the service is running again, the worker starts nothing more.
        Assert.DoesNotContain(">> SERVICE START", phone.Run("work"));
    }

    /// <summary>Night mode on every day, from an hour ago to an hour from now.</summary>
    internal static (string Key, string Value)[] NightNow()
    {
        // The window runs from an hour before the current time of day to an hour after it.
        var now = DateTime.Now.TimeOfDay;
        return new[]
        {
            ("NightModeEnabled", "True"), ("NightModeWeekdays", "1,2,3,4,5,6,7"),
            ("NightModeStartTime", now.Add(TimeSpan.FromHours(-1)).ToString(@"hh\:mm\:ss").Replace("-", "")),
            ("NightModeEndTime", TimeSpan.FromTicks((now.Ticks + TimeSpan.TicksPerHour) % TimeSpan.TicksPerDay).ToString(@"hh\:mm\:ss"))
        };
    }

    [Fact]
    public void NightModePausesDetectionAndTheSms()
    {
        var night = NightNow();
        var phone = Monitoring(out _, settings: night);
        // With night mode active from the start, 12 seconds bring no reminder even on a 5-second
        // interval.
        Assert.DoesNotContain(Reminder, phone.Run("wait 12"));

        phone = Monitoring(out _);
        Assert.Contains(Countdown, phone.Run("wait 37"));
        // Night mode is written after the SMS countdown has begun, and it still keeps the SMS from
        // being sent.
        foreach (var (key, value) in night)
            Phones.Setting(key, value);
        Assert.DoesNotContain(">> SMS", phone.Run("wait 32"));
        Assert.Empty(Device.Outbox);
    }
}
