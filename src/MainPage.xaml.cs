/*
 * Drives the main screen of an Android-only MAUI app. It shows live gyroscope readings, loads
 * battery-saving preferences into BatteryService, and on first appearance runs a permission guide
 * followed by a username prompt. Tapping the service control starts or stops an Android foreground
 * GyroscopeService, with threshold and timeout taken from the settings database, together with a
 * periodic WorkManager job named GyroscopeWorker. It can also send a test SMS to every stored
 * contact and log each attempt as SmsHistory. The _isServiceRunning flag links the tap handler,
 * the status UI and the page's own gyroscope listener.
 */
using liangleme.Data;
using liangleme.Services;
using liangleme.Platforms.Android;
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using AndroidX.Work;
using System.Threading.Tasks;
using System.Linq;

namespace liangleme
{
    public partial class MainPage
    {
        /// <summary>
        /// Starts false on every new page instance and changes only when this page starts or stops
        /// the service; nothing here asks Android whether GyroscopeService is already running.
        /// </summary>
        private bool _isServiceRunning;
        private IGyroscope _gyroscope;
        /// <summary>
        /// Separates the first OnAppearing, which runs the full startup flow, from later
        /// appearances, which only recheck permissions.
        /// </summary>
        private bool _isInitialized;

        public MainPage()
        {
            InitializeComponent();
            // This one instance is used for subscribing, starting and stopping, so the
            // IsMonitoring checks further down refer to the same sensor object.
            _gyroscope = Gyroscope.Default;
            // LoadSettings is async void, so it returns at its first await and the constructor
            // goes on; the saved flags reach BatteryService later, possibly after StartMonitoring
            // below has begun.
            LoadSettings();
            SetupGyroscope();
            
            // 启动电池监测
            BatteryService.StartMonitoring();
            BatteryService.OnBatteryModeChanged += OnBatteryModeChanged;
        }

        /// <summary>
        /// Shows one alert per mode change; any mode other than LowBattery or PowerSaving is
        /// reported as a return to normal.
        /// </summary>
        private async void OnBatteryModeChanged(object sender, BatteryModeChangedEventArgs e)
        {
            if (e.NewMode == BatteryMode.LowBattery || e.NewMode == BatteryMode.PowerSaving)
            {
                await DisplayAlert("低电量提醒", 
                    "设备电量偏低，为了节省电量，应用已自动进入低电量模式：\n" +
                    "- 降低陀螺仪采样率\n" +
                    "- 延长检测时间", "确定");
            }
            else
            {
                await DisplayAlert("提示", "设备电量恢复正常，应用已退出低电量模式", "确定");
            }
        }

        /// <summary>
        /// The first appearance returns right after initialization, so the plain permission check
        /// runs only on later appearances, such as coming back from a pushed page; initialization
        /// already checks permissions itself.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                if (!_isInitialized)
                {
                    await InitializeAppAsync();
                    // InitializeAppAsync catches its own exceptions, so this flag is set even if
                    // the permission guide or username step failed partway.
                    _isInitialized = true;
                    return;
                }

                // 仅在已初始化的情况下请求权限
                await RequestPermissions();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"页面加载时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// The permission dialogs run before the username prompt, so the user sees them one after
        /// another rather than overlapping.
        /// </summary>
        private async Task InitializeAppAsync()
        {
            try
            {
                // 检查是否是首次启动或权限尚未授予
                await ShowPermissionGuideAndRequest();
                
                // 检查是否已设置用户名
                await CheckAndSetUserName();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"初始化程序时出错: {ex.Message}");
            }
        }
        
        // 重置首次启动状态
        private void ResetFirstLaunchStatus()
        {
            // Removing the key, not setting it to false, is what makes
            // ShowPermissionGuideAndRequest treat the next initialization as a first launch.
            Preferences.Remove("FirstLaunchCompleted");
        }

        /// <summary>
        /// Prompts only when the stored UserName is empty or whitespace; cancelling
        /// (DisplayPromptAsync returns null) or entering blanks leaves the setting unset, so the
        /// prompt returns on the next initialization.
        /// </summary>
        private async Task CheckAndSetUserName()
        {
            try
            {
                var userName = await DatabaseHelper.Database.GetSettingAsync("UserName", "");
                if (string.IsNullOrWhiteSpace(userName))
                {
                    // 弹出输入框让用户设置姓名
                    string result = await DisplayPromptAsync(
                        "设置用户名", 
                        "请输入您的姓名，这将用于紧急短信提醒", 
                        "确定", 
                        "取消", 
                        "您的姓名");
                    
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // The name is trimmed before saving, so "  Li  " is stored as "Li"; the
                        // third argument is a description stored with the setting.
                        await DatabaseHelper.Database.AddOrUpdateSettingAsync("UserName", result.Trim(), "用户的姓名，用于紧急短信提醒");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reading the setting failed, so the prompt is shown anyway; if the prompt or the
                // save also throws, the empty catch below drops it and the page carries on without
                // a name.
                System.Diagnostics.Debug.WriteLine($"设置用户名时出错: {ex.Message}");
                // 如果获取设置失败，尝试直接让用户输入姓名
                try 
                {
                    string result = await DisplayPromptAsync(
                        "设置用户名", 
                        "请输入您的姓名，这将用于紧急短信提醒", 
                        "确定", 
                        "取消", 
                        "您的姓名");
                    
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        await DatabaseHelper.Database.AddOrUpdateSettingAsync("UserName", result.Trim(), "用户的姓名，用于紧急短信提醒");
                    }
                }
                catch 
                {
                    // 如果还是失败，就放弃获取和设置姓名
                }
            }
        }

        /// <summary>
        /// Does nothing visible when every checked permission is granted; otherwise it explains,
        /// requests, and offers the app settings page only if the request still reports a denial.
        /// </summary>
        private async Task RequestPermissions()
        {
            try
            {
                // 检查权限状态
                var permissionsStatus = await PermissionService.CheckAllPermissionsAsync();
                // Keeps the keys whose value is false; if two of three entries are denied, the
                // list has two items. Only its count is used, to decide whether to show the
                // dialogs.
                var deniedPermissions = permissionsStatus.Where(p => !p.Value).Select(p => p.Key).ToList();

                if (deniedPermissions.Count > 0)
                {
                    // 显示权限说明对话框
                    await DisplayAlert("权限提示",
                        "应用需要以下权限才能正常工作：\n\n" +
                        "1. 传感器权限：用于监控陀螺仪数据\n" +
                        "2. 短信权限：用于发送紧急求助信息\n" +
                        "3. 通知权限：用于发送异常警报\n\n" +
                        "请允许这些权限以使应用正常运行。", "确定");

                    // 请求权限
                    bool permissionsGranted = await PermissionService.RequestInitialPermissionsAsync();
                    
                    // RequestInitialPermissionsAsync returns false when anything stays denied;
                    // only then is the user offered the system settings page.
                    if (!permissionsGranted)
                    {
                        // 如果权限未授予，可以显示一个指引到设置页面的消息
                        string message = "部分权限未授予，可能影响应用功能。";
                        if (await DisplayAlert("权限提示", message, "前往设置", "取消"))
                        {
                            await PermissionService.OpenAppPermissionSettingsAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"请求权限时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// A first launch is detected by the FirstLaunchCompleted key being absent. The flag is
        /// written after the request whatever the outcome, so the long guide appears once; if
        /// something throws before the write, the guide repeats on the next launch.
        /// </summary>
        private async Task ShowPermissionGuideAndRequest()
        {
            try
            {
                // 检查是否是首次启动
                if (!Preferences.ContainsKey("FirstLaunchCompleted"))
                {
                    await DisplayAlert("权限指南",
                        "Sports Monitoring Reminder应用需要以下权限才能正常工作：\n\n" +
                        "1. 传感器权限：用于监控陀螺仪数据\n" +
                        "2. 短信权限：用于发送紧急求助信息\n" +
                        "3. 通知权限：用于发送异常警报\n\n" +
                        "请允许这些权限以使应用正常运行。\n"+
                        "部分机型,如华为机型短信有二次风险提示验证，\n"+
                        "打开设置发送测试短信，然后点击始终允许。\n\n"+
                        "没有网络权限，纯本地应用，仅供测试使用。\n","确定");

                    bool permissionsGranted = await PermissionService.RequestInitialPermissionsAsync();
                    
                    if (!permissionsGranted)
                    {
                        await DisplayAlert("提示", "部分权限未授予，可能影响应用功能。您可以在设置中随时开启这些权限。", "确定");
                    }
                    
                    // 标记已完成首次启动流程
                    Preferences.Set("FirstLaunchCompleted", true);
                }
                else
                {
                    // 非首次启动，只在前台状态下检查是否需要请求权限
                    // 避免多次弹窗
                    await RequestPermissions();
                }
            }
            catch (Exception ex)
            {
                // Reached when any dialog or request above throws; a shorter guide is shown once,
                // and if even that fails, permissions are left unrequested.
                System.Diagnostics.Debug.WriteLine($"请求权限时出错: {ex.Message}");
                
                // 如果在首次权限请求时失败，再次尝试显示一次对话框
                try
                {
                    await DisplayAlert("权限指南", 
                        "Sports Monitoring Reminder应用需要传感器和短信权限才能正常工作。请在设置中确保这些权限已授予。", 
                        "确定");
                }
                catch
                {
                    // 如果连显示对话框都失败，就放弃权限请求
                }
            }
        }

        private void SetupGyroscope()
        {
            // On devices without a gyroscope no handler is attached, and StartGyroscopeMonitoring
            // also checks IsSupported, so the label keeps its initial text.
            if (_gyroscope.IsSupported)
            {
                _gyroscope.ReadingChanged += Gyroscope_ReadingChanged;
            }
        }

        private void Gyroscope_ReadingChanged(object sender, GyroscopeChangedEventArgs e)
        {
            var data = e.Reading;
            // F2 rounds each axis to two decimals, for example an X of 0.1234 shows as "X: 0.12".
            GyroscopeDataLabel.Text = $"X: {data.AngularVelocity.X:F2}, Y: {data.AngularVelocity.Y:F2}, Z: {data.AngularVelocity.Z:F2}";
        }

        private async void LoadSettings()
        {
            // 初始化电池服务的省电模式与低电量自动开启状态
            var powerSavingMode = await DatabaseHelper.Database.GetSettingAsync("PowerSavingMode", "false");
            // bool.Parse accepts only "true" or "false" text (any case); "false" and "true" are
            // passed as the second argument of GetSettingAsync for these two keys.
            BatteryService.IsPowerSavingModeEnabled = bool.Parse(powerSavingMode);
            var lowBatteryAutoEnable = await DatabaseHelper.Database.GetSettingAsync("LowBatteryAutoEnable", "true");
            BatteryService.IsLowBatteryAutoEnable = bool.Parse(lowBatteryAutoEnable);
        }

        /// <summary>
        /// Steps run in a fixed order: contacts must exist, critical permissions must be granted,
        /// then the settings are read, the service is started, the values are saved, the worker is
        /// queued and the UI is updated. Any failed check shows an alert and returns before the
        /// service starts.
        /// </summary>
        private async Task OnStartServiceClicked(object sender, EventArgs e)
        {
            // 检查联系人列表是否为空
            var contacts = await DatabaseHelper.Database.GetAllContactsAsync();
            if (contacts.Count == 0)
            {
                await DisplayAlert("提示", "请先添加紧急联系人", "确定");
                return;
            }

            // 检查权限
            bool hasCriticalPermissions = await PermissionService.CheckCriticalPermissionsAsync();
            if (!hasCriticalPermissions)
            {
                var deniedPermissions = await PermissionService.GetDeniedPermissionsAsync();
                string message = "启动监测需要以下权限：\n" + 
                                string.Join("\n", deniedPermissions) + 
                                "\n\n是否前往设置页面开启？";
                
                if (await DisplayAlert("权限不足", message, "前往设置", "取消"))
                {
                    await PermissionService.OpenAppPermissionSettingsAsync();
                }
                return;
            }

            var thresholdStr = await DatabaseHelper.Database.GetSettingAsync("Threshold", "0.1");
            // A stored "0.5" gives 0.5; text that fails to parse, such as "abc", falls back to
            // 0.1.
            double threshold = double.TryParse(thresholdStr, out double parsedThreshold) ? parsedThreshold : 0.1;
            
            var timeoutStr = await DatabaseHelper.Database.GetSettingAsync("DetectionInterval", "60");
            // A stored "90" gives 90; "1.5" fails integer parsing and falls back to 60.
            int timeout = int.TryParse(timeoutStr, out int parsedTimeout) ? parsedTimeout : 60;

            var intent = new Intent(Android.App.Application.Context, typeof(GyroscopeService));
            // Sent to the service as a double and an int; the SharedPreferences copy below keeps
            // the threshold as a float, so a double like 0.1 is stored as its nearest float.
            intent.PutExtra("Threshold", threshold);
            intent.PutExtra("Timeout", timeout);
            
            // 直接启动前台服务，不使用WorkManager
            Android.App.Application.Context.StartForegroundService(intent);

            // GyroscopeWorker 定期检查服务，服务被系统终止时用这里保存的阈值和超时时间重启它
            var prefs = Android.App.Application.Context.GetSharedPreferences("liangleme_Prefs", FileCreationMode.Private);
            prefs.Edit().PutFloat("Threshold", (float)threshold).PutInt("Timeout", timeout).Apply();
            // With the Keep policy, tapping start again while work named GyroscopeWorker is still
            // queued leaves the existing schedule untouched; 15 minutes is the shortest interval
            // WorkManager allows for periodic work.
            WorkManager.GetInstance(Android.App.Application.Context).EnqueueUniquePeriodicWork("GyroscopeWorker",
                ExistingPeriodicWorkPolicy.Keep, PeriodicWorkRequest.Builder.From<GyroscopeWorker>(TimeSpan.FromMinutes(15)).Build());
            
            // The flag and the UI change only after the start call returns; if it throws, the
            // exception leaves this method before they change.
            _isServiceRunning = true;
            UpdateServiceStatus();
            // Starts the page's own sensor listener that feeds the on-screen label, separate from
            // the gyroscope use inside GyroscopeService.
            StartGyroscopeMonitoring();
            await DisplayAlert("提示", "服务已启动", "确定");
        }

        /// <summary>
        /// Repeats the contact check so an empty list gets a clear message; SendTestSms loads the
        /// contacts again itself.
        /// </summary>
        private async void OnTestSmsClicked(object sender, EventArgs e)
        {
            // 检查联系人列表是否为空
            var contacts = await DatabaseHelper.Database.GetAllContactsAsync();
            if (contacts.Count == 0)
            {
                await DisplayAlert("提示", "请先添加紧急联系人", "确定");
                return;
            }

            await SendTestSms();
        }

        /// <summary>
        /// Sends one message per contact and counts each separately; a failure for one contact is
        /// logged and counted without stopping the loop. The outer catch handles errors outside the
        /// per-contact block, such as loading contacts, and writes a single row with an empty
        /// recipient.
        /// </summary>
        private async Task SendTestSms()
        {
            try
            {
                var contacts = await DatabaseHelper.Database.GetAllContactsAsync();
                var content = "[测试] 这是一条测试消息，表明Sports Monitoring Reminder应用的紧急短信功能正常工作。";
                int successCount = 0;
                int failureCount = 0;

                foreach (var contact in contacts)
                {
                    // With null sent and delivery intents there is no callback, so the measured
                    // duration covers only the SendTextMessage call, and Status true means the
                    // call did not throw, not that the message was delivered.
                    var startTime = DateTime.Now;
                    try
                    {
                        var smsManager = Android.Telephony.SmsManager.Default;
                        smsManager.SendTextMessage(contact.PhoneNumber, null, content, null, null);
                        
                        var endTime = DateTime.Now;
                        var duration = (int)(endTime - startTime).TotalMilliseconds;
                        
                        // 记录成功发送的短信
                        var history = new SmsHistory
                        {
                            SendTime = startTime,
                            RecipientNumber = contact.PhoneNumber,
                            Content = content,
                            Status = true,
                            IsTest = true,
                            SendDuration = duration
                        };
                        await DatabaseHelper.Database.AddSmsHistoryAsync(history);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"发送测试短信失败: {ex.Message}");
                        // 记录发送失败的短信
                        var history = new SmsHistory
                        {
                            SendTime = DateTime.Now,
                            RecipientNumber = contact.PhoneNumber,
                            Content = "[测试] 发送失败",
                            Status = false,
                            IsTest = true,
                            SendDuration = 0
                        };
                        // If this history write throws as well, the exception leaves the loop, the
                        // outer catch shows an error and writes one more failed row, and the
                        // summary is not shown.
                        await DatabaseHelper.Database.AddSmsHistoryAsync(history);
                        failureCount++;
                    }
                }

                string message = $"测试短信发送完成\n" +
                               $"成功: {successCount} 条\n" +
                               $"失败: {failureCount} 条";
                await DisplayAlert("提示", message, "确定");
            }
            catch (Exception ex)
            {
                // The error alert is awaited before the failure row is written, so the row is
                // saved only after the user closes the dialog.
                await DisplayAlert("错误", $"测试短信发送失败：{ex.Message}", "确定");
                // 记录发送失败的短信
                var failedHistory = new SmsHistory
                {
                    SendTime = DateTime.Now,
                    RecipientNumber = "",
                    Content = "【测试】发送失败",
                    Status = false,
                    IsTest = true,
                    SendDuration = 0
                };
                await DatabaseHelper.Database.AddSmsHistoryAsync(failedHistory);
            }
        }

        private async void OnViewHistoryClicked(object sender, EventArgs e)
        {
            // Each tap pushes a fresh page instance onto the navigation stack.
            await Navigation.PushAsync(new SmsHistoryPage());
        }

        private async void OnSettingsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage());
        }

        private async void OnManageContactsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ContactsPage());
        }

        /// <summary>
        /// Called after every change to _isServiceRunning so the label text, button colour and hint
        /// always match the flag.
        /// </summary>
        private void UpdateServiceStatus()
        {
            ServiceStatusLabel.Text = _isServiceRunning ? "服务运行中" : "服务未运行";
            if (_isServiceRunning)
            {
                ServiceControlBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#F44336"); // 红色，用于停止
                ServiceControlLabel.Text = "长按停止";
            }
            else
            {
                ServiceControlBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#4CAF50"); // 绿色，用于开始
                ServiceControlLabel.Text = "点击开启";
            }
        }

        private void StartGyroscopeMonitoring()
        {
            // The IsMonitoring guard keeps a second start from being issued when the listener is
            // already running, for example after starting the service twice in one session.
            if (_gyroscope.IsSupported && !_gyroscope.IsMonitoring)
            {
                _gyroscope.Start(SensorSpeed.UI);
            }
        }

        private void StopGyroscopeMonitoring()
        {
            if (_gyroscope.IsMonitoring)
            {
                _gyroscope.Stop();
            }
        }

        /// <summary>
        /// The action depends only on _isServiceRunning, so a service left running from an earlier
        /// page instance shows as stopped here and a tap goes down the start path.
        /// </summary>
        private async void OnServiceControlTapped(object sender, EventArgs e)
        {
            if (!_isServiceRunning)
            {
                // 点击启动服务
                await OnStartServiceClicked(sender, e);
            }
            else
            {
                bool answer = await DisplayAlert("停止服务", "确定要立即停止所有检测并清除所有警报吗？", "是", "否");
                if (answer)
                {
                    try
                    {
                        // 停止服务，并取消重启它的 GyroscopeWorker
                        WorkManager.GetInstance(Android.App.Application.Context).CancelUniqueWork("GyroscopeWorker");
                        Android.Content.Intent intent = new Android.Content.Intent(Android.App.Application.Context, typeof(GyroscopeService));
                        // The unique work is cancelled before StopService, so the periodic job is
                        // already gone when the service stops.
                        Android.App.Application.Context.StopService(intent);
                        
                        // 更新状态
                        _isServiceRunning = false;
                        UpdateServiceStatus();
                        StopGyroscopeMonitoring();
                        
                        // 清除所有系统通知
                        var notificationManager = Android.App.NotificationManager.FromContext(Android.App.Application.Context);
                        // CancelAll removes every notification this app has posted, not just the
                        // alerts raised by the service.
                        notificationManager.CancelAll();
                        
                        await DisplayAlert("成功", "所有检测已停止，警报已清除", "确定");
                    }
                    catch (Exception ex)
                    {
                        // Steps before the one that threw have already run, so the flag, the UI
                        // and the worker may be left partly updated.
                        await DisplayAlert("错误", $"停止服务失败：{ex.Message}", "确定");
                    }
                }
            }
        }
    }
}
