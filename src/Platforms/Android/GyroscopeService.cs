/*
 * Runs an Android foreground service that watches for the device lying still and escalates from
 * reminder notifications to emergency SMS. Gyroscope readings above a per-axis threshold restart
 * the countdown through ResetTimers, as do the confirm, extend and cancel actions that
 * NotificationReceiver passes on as service start intents. When no gyroscope is available, a
 * screen-brightness check is added. When the inactivity timer fires, SendNotification and a chain
 * of 30 second timers raise alerts until the inactive time passes a limit. A 30 second grace timer
 * then leads to SendEmergencySms. GyroscopeWorker starts the service again from stored settings
 * when it is not running.
 */
using Android.Content;
using Android.Content.Pm;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Work;
using liangleme.Data;
using liangleme.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidApp = Android.App;
using Resource = _Microsoft.Android.Resource.Designer.Resource;

namespace liangleme.Platforms.Android
{
    /// <summary>
    /// Started-only service whose state lives in the fields below and is shared by sensor events
    /// and timer callbacks. System.Timers.Timer raises Elapsed on thread-pool threads. Notification
    /// ids in use are 1 for the ongoing status, 2 for the inactivity alert, 3 for the hardware
    /// error, 4 for the pending SMS and 5 for SMS disabled.
    /// </summary>
    [AndroidApp.Service(Name = "com.companyname.liangleme.GyroscopeService")]
    public class GyroscopeService : AndroidApp.Service, ISensorEventListener
    {
        private SensorManager? _sensorManager;
        private Sensor? _gyroscopeSensor;
        private System.Timers.Timer? _inactivityTimer;
        private System.Timers.Timer? _notificationTimer;
        private DateTime _lastMovementTime;
        /// <summary>
        /// Per-axis gyroscope limit in rad/s. A reading counts as movement when any one axis
        /// exceeds it in absolute value.
        /// </summary>
        private double _threshold;
        /// <summary>
        /// Countdown length in seconds, after battery adjustment in OnStartCommand. Every timer
        /// reset uses it, and OnNotificationTimeout compares the inactive time against it or
        /// against twice it.
        /// </summary>
        private int _timeoutSeconds;
        private string _contactNumber = string.Empty;
        /// <summary>
        /// True from SendNotification until a reset. OnNotificationTimeout, OnSmsSendDelayTimeout
        /// and DetectShake act only while it is set.
        /// </summary>
        private bool _notificationSent = false;
        /// <summary>
        /// Set when the emergency sends finish or when SMS is disabled for low battery. While it is
        /// set, no further escalation happens until a reset.
        /// </summary>
        private bool _smsSent = false;
        /// <summary>
        /// Grace period in seconds between the pending-SMS notice and the send. The value is also
        /// shown in that notice's text.
        /// </summary>
        private const int SMS_SEND_DELAY = 30;
        private System.Timers.Timer? _smsSendTimer;
        /// <summary>
        /// Alert number at which alerts turn strong and the SMS limit drops from twice the timeout
        /// to the timeout. It is replaced by the stored setting once LoadMaxRemindersSetting
        /// finishes.
        /// </summary>
        private int _maxReminders = 3;
        /// <summary>
        /// Alerts posted since the last reset. SendNotification increments it before choosing the
        /// alert style.
        /// </summary>
        private int _notificationCount = 0;
        private System.Timers.Timer? _screenBrightnessTimer;
        /// <summary>
        /// Last brightness read, on a 0 to 1 scale, forced to 0 while the screen is off.
        /// </summary>
        private float _lastScreenBrightness = 0f;
        /// <summary>
        /// Time the brightness last changed by more than 0.01, used as the start of the screen-off
        /// period.
        /// </summary>
        private DateTime _lastScreenStateChange;
        private System.Timers.Timer? _fallbackTimer;
        /// <summary>
        /// Brightness below this counts as screen off. For example, a setting of 20 gives 20 / 255
        /// ≈ 0.08.
        /// </summary>
        private const float BRIGHTNESS_THRESHOLD = 0.1f;
        /// <summary>
        /// Seconds the brightness must stay unchanged before the fallback check raises an alert.
        /// </summary>
        private const int MIN_SCREEN_OFF_TIME = 30;
        /// <summary>
        /// Compared with the average magnitude of the last SHAKE_BUFFER_SIZE gyroscope readings.
        /// </summary>
        private const double SHAKE_THRESHOLD = 1.5;
        private const int SHAKE_BUFFER_SIZE = 10;
        private List<double> _shakeBuffer = new List<double>();
        private DateTime _lastShakeTime;
        /// <summary>
        /// Minimum milliseconds between two counted shakes.
        /// </summary>
        private const int MIN_SHAKE_INTERVAL = 1000;
        private System.Timers.Timer? _inactivityUpdateTimer;
        private bool _isGyroscopeAvailable = true;

        /// <summary>
        /// Returns null because the service is only started, never bound.
        /// </summary>
        public override IBinder? OnBind(Intent? intent)
        {
            return null;
        }

        public override AndroidApp.StartCommandResult OnStartCommand(Intent? intent, AndroidApp.StartCommandFlags flags, int startId)
        {
            // Action intents come from NotificationReceiver and only change the state of an
            // already configured run. Each one returns before sensor and timer setup, so on a
            // service that has no timers yet, only the flags change.
            if (intent != null && intent.Action == "USER_CONFIRMED_SAFE")
            {
                _notificationSent = false;
                _notificationCount = 0;
                _smsSent = false;
                if (_notificationTimer != null)
                {
                    _notificationTimer.Stop();
                    _notificationTimer.Dispose();
                    _notificationTimer = null;
                }
                if (_smsSendTimer != null)
                {
                    _smsSendTimer.Stop();
                    _smsSendTimer.Dispose();
                    _smsSendTimer = null;
                }
                // 已触发的检测计时器不会自行重启，确认后重新开始计时
                ResetTimers();
                return AndroidApp.StartCommandResult.NotSticky;
            }

            if (intent != null && intent.Action == "EXTEND_DETECTION")
            {
                // The receiver sends 10, and 10 is also the default when the extra is missing.
                int extendMinutes = intent.GetIntExtra("EXTEND_MINUTES", 10);
                _notificationSent = false;
                _notificationCount = 0;
                _smsSent = false;
                if (_notificationTimer != null)
                {
                    _notificationTimer.Stop();
                    _notificationTimer.Dispose();
                    _notificationTimer = null;
                }
                if (_smsSendTimer != null)
                {
                    _smsSendTimer.Stop();
                    _smsSendTimer.Dispose();
                    _smsSendTimer = null;
                }
                // The extension applies to this countdown only: 60 seconds plus an extend of 10
                // minutes gives 660 seconds once, and ResetTimers goes back to _timeoutSeconds.
                int extendedSeconds = _timeoutSeconds + extendMinutes * 60;
                // Stop, set and Start restarts this countdown from now with the extended interval.
                // A null timer is left alone.
                if (_inactivityTimer != null)
                {
                    _inactivityTimer.Stop();
                    _inactivityTimer.Interval = extendedSeconds * 1000;
                    _inactivityTimer.Start();
                }
                if (_fallbackTimer != null)
                {
                    _fallbackTimer.Stop();
                    _fallbackTimer.Interval = extendedSeconds * 1000;
                    _fallbackTimer.Start();
                }
                return AndroidApp.StartCommandResult.NotSticky;
            }

            if (intent != null && intent.Action == "CANCEL_SMS_SEND")
            {
                // Handled the same way as a confirmation: the flags are cleared and the pending
                // alert and SMS timers are disposed.
                _notificationSent = false;
                _notificationCount = 0;
                _smsSent = false;
                if (_notificationTimer != null)
                {
                    _notificationTimer.Stop();
                    _notificationTimer.Dispose();
                    _notificationTimer = null;
                }
                if (_smsSendTimer != null)
                {
                    _smsSendTimer.Stop();
                    _smsSendTimer.Dispose();
                    _smsSendTimer = null;
                }
                // 取消发送后同样重新开始计时
                ResetTimers();
                return AndroidApp.StartCommandResult.NotSticky;
            }

            if (intent != null)
            {
                // Missing extras fall back to a 0.1 threshold, a 60 second timeout and an empty
                // contact number. A null intent keeps whatever the fields already hold.
                _contactNumber = intent.GetStringExtra("ContactNumber") ?? string.Empty;
                _threshold = intent.GetDoubleExtra("Threshold", 0.1);
                _timeoutSeconds = intent.GetIntExtra("Timeout", 60);
            }

            // Runs in the background and returns at once, so the first alerts may still use the
            // default of 3.
            LoadMaxRemindersSetting();
            // The timeout is adjusted after the intent extras are read. A restart through a plain
            // start intent reuses the previous _timeoutSeconds, which may already be adjusted, and
            // adjusts it again.
            _timeoutSeconds = BatteryService.GetAdjustedTimeout(_timeoutSeconds);

            // Without a sensor manager or a gyroscope, the service posts the hardware error
            // notification and adds the brightness-based fallback timer. The inactivity timer
            // below is created in either case.
            _sensorManager = (SensorManager?)GetSystemService(Context.SensorService);
            if (_sensorManager != null)
            {
                _gyroscopeSensor = _sensorManager.GetDefaultSensor(SensorType.Gyroscope);
                if (_gyroscopeSensor != null)
                {
                    // The battery-adjusted rate is cast because the helper works on int levels, not
                    // SensorDelay.
                    SensorDelay samplingRate = (SensorDelay)BatteryService.GetAdjustedSamplingRate((int)SensorDelay.Normal);
                    // From here each reading arrives in OnSensorChanged until OnDestroy
                    // unregisters the listener.
                    _sensorManager.RegisterListener(this, _gyroscopeSensor, samplingRate);
                    _isGyroscopeAvailable = true;
                }
                else
                {
                    _isGyroscopeAvailable = false;
                    SendHardwareErrorNotification();
                    SetupFallbackDetection();
                }
            }
            else
            {
                _isGyroscopeAvailable = false;
                SendHardwareErrorNotification();
                SetupFallbackDetection();
            }

            // One-shot countdown: with AutoReset false it fires once. ResetTimers, the extend
            // action or the night-mode branch start it again.
            _inactivityTimer = new System.Timers.Timer(_timeoutSeconds * 1000);
            _inactivityTimer.Elapsed += OnInactivityTimeout;
            _inactivityTimer.AutoReset = false;
            _inactivityTimer.Start();

            _inactivityUpdateTimer = new System.Timers.Timer(1000);
            _inactivityUpdateTimer.Elapsed += OnInactivityUpdate;
            _inactivityUpdateTimer.AutoReset = true;
            _inactivityUpdateTimer.Start();

            // Both times start at now, so the first inactive period is measured from the start of
            // the service.
            _lastMovementTime = DateTime.Now;
            _lastScreenStateChange = DateTime.Now;

            SetupScreenBrightnessMonitoring();

            var notification = CreateNotification();
            // Promotes the service with notification 1, which ConfirmShakeSafety and
            // NotificationReceiver later replace with status text.
            StartForeground(1, notification);

            return AndroidApp.StartCommandResult.NotSticky;
        }

        public void OnSensorChanged(SensorEvent e)
        {
            // The values are angular rates in rad/s around the x, y and z axes.
            if (e.Sensor.Type == SensorType.Gyroscope)
            {
                double x = e.Values[0];
                double y = e.Values[1];
                double z = e.Values[2];

                // Example with threshold 0.1: (0.05, -0.12, 0.0) counts as movement because
                // |-0.12| > 0.1, while (0.05, 0.08, -0.09) does not.
                if (Math.Abs(x) > _threshold || Math.Abs(y) > _threshold || Math.Abs(z) > _threshold)
                {
                    _lastMovementTime = DateTime.Now;
                    // Read before ResetTimers, which clears _notificationSent, to know whether
                    // alert 2 or notice 4 may be on screen.
                    bool shouldClearNotifications = _notificationSent;
                    ResetTimers();
                    if (shouldClearNotifications)
                    {
                        NotificationManagerCompat notificationManager = NotificationManagerCompat.From(this);
                        notificationManager.Cancel(2);
                        notificationManager.Cancel(4);
                    }
                }

                // Every reading also feeds the shake window, whether or not it counted as
                // movement.
                DetectShake(x, y, z);
            }
        }

        /// <summary>
        /// Sliding-window shake detection on the magnitude of the rotation rate. A shake only acts
        /// while an alert is out, where it counts as a confirmation.
        /// </summary>
        private void DetectShake(double x, double y, double z)
        {
            // Example: (1.2, 0.9, 0.8) gives sqrt(1.44 + 0.81 + 0.64) = sqrt(2.89) = 1.7.
            double acceleration = Math.Sqrt(x * x + y * y + z * z);

            _shakeBuffer.Add(acceleration);
            // Keeps at most the 10 newest magnitudes by dropping the oldest.
            if (_shakeBuffer.Count > SHAKE_BUFFER_SIZE)
            {
                _shakeBuffer.RemoveAt(0);
            }

            // No decision is made until the window is full, so the first nine readings after start
            // or after a clear never count.
            if (_shakeBuffer.Count == SHAKE_BUFFER_SIZE)
            {
                double average = _shakeBuffer.Average();

                if (average > SHAKE_THRESHOLD)
                {
                    DateTime now = DateTime.Now;
                    // _lastShakeTime starts at DateTime.MinValue, so the first qualifying window
                    // passes this check. It is updated on every qualifying window, even when no
                    // alert is out.
                    if ((now - _lastShakeTime).TotalMilliseconds > MIN_SHAKE_INTERVAL)
                    {
                        _lastShakeTime = now;

                        if (_notificationSent)
                        {
                            ConfirmShakeSafety();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Treats a shake during an alert as the user confirming. It clears the escalation state,
        /// restarts the countdown, removes alert 2 and notice 4, and rewrites notification 1.
        /// </summary>
        private void ConfirmShakeSafety()
        {
            _notificationSent = false;
            _notificationCount = 0;
            // Clearing the window means ten new readings are needed before another shake can
            // count.
            _shakeBuffer.Clear();

            if (_notificationTimer != null)
            {
                _notificationTimer.Stop();
                _notificationTimer.Dispose();
                _notificationTimer = null;
            }

            if (_smsSendTimer != null)
            {
                _smsSendTimer.Stop();
                _smsSendTimer.Dispose();
                _smsSendTimer = null;
            }
            // 晃动未必超过移动阈值，确认后同样重新开始计时
            ResetTimers();

            NotificationManagerCompat notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Cancel(2);
            notificationManager.Cancel(4);

            // Uses the same channel, content intent and ongoing flag as CreateNotification, so
            // posting with id 1 updates the foreground notification in place.
            string channelId = "gyroscope_service_channel";
            Intent mainIntent = new Intent(this, typeof(MainActivity));
            AndroidApp.PendingIntent pendingIntent = AndroidApp.PendingIntent.GetActivity(
                this, 0, mainIntent, AndroidApp.PendingIntentFlags.Immutable);

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 紧急监测")
                .SetContentText("检测到晃动，已确认安全，继续监测")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetContentIntent(pendingIntent)
                .SetOngoing(true);

            notificationManager.Notify(1, builder.Build());
        }

        /// <summary>
        /// Tells the user that the gyroscope cannot be reached and the brightness fallback is in
        /// use, on a high-importance channel.
        /// </summary>
        private void SendHardwareErrorNotification()
        {
            string channelId = "gyroscope_error_channel";
            string channelName = "硬件错误";

            // Channels exist only from Android 8 (API 26). Creating a channel that already exists
            // does not change its importance.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new AndroidApp.NotificationChannel(channelId, channelName, AndroidApp.NotificationImportance.High)
                {
                    Description = "陀螺仪传感器错误通知"
                };
                var manager = (AndroidApp.NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 硬件错误")
                .SetContentText("无法访问陀螺仪传感器，已切换到备用检测模式：屏幕亮度+静置时长")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetPriority((int)AndroidApp.NotificationPriority.High)
                .SetAutoCancel(true);

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(3, builder.Build());
        }

        /// <summary>
        /// Adds a one-shot timer of the same length as the inactivity countdown, whose check is
        /// based on screen state instead of motion.
        /// </summary>
        private void SetupFallbackDetection()
        {
            _fallbackTimer = new System.Timers.Timer(_timeoutSeconds * 1000);
            _fallbackTimer.Elapsed += OnFallbackInactivityTimeout;
            _fallbackTimer.AutoReset = false;
            _fallbackTimer.Start();
        }

        private void OnFallbackInactivityTimeout(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Reads the brightness fresh, so the decision does not wait for the 5 second monitor.
            UpdateScreenBrightness();

            // Brightness is the system setting scaled to 0..1, and 0 while the screen is off.
            bool isScreenOff = _lastScreenBrightness < BRIGHTNESS_THRESHOLD;
            // The change time moves only when brightness changes by more than 0.01, so this
            // measures how long the brightness has stayed at its current value. Example: a screen
            // turned off at t and checked at t + 60 gives 60 > 30.
            bool screenOffForMinTime = (DateTime.Now - _lastScreenStateChange).TotalSeconds > MIN_SCREEN_OFF_TIME;

            // The night-mode check is waited on synchronously on the timer thread. While it
            // reports a pause, the else branch restarts the fallback countdown.
            if (isScreenOff && screenOffForMinTime && !NightModeService.ShouldPauseDetectionAsync().GetAwaiter().GetResult())
            {
                // After an alert the fallback timer is not restarted here. The confirm, cancel and
                // extend actions start it again.
                SendNotification();

                // Starts the same 30 second escalation chain as OnInactivityTimeout.
                _notificationTimer = new System.Timers.Timer(30 * 1000);
                _notificationTimer.Elapsed += OnNotificationTimeout;
                _notificationTimer.AutoReset = false;
                _notificationTimer.Start();
            }
            else
            {
                // If the conditions are not met, the fallback timer restarts for another full
                // timeout, without any extension.
                _fallbackTimer?.Stop();
                if (_fallbackTimer != null) _fallbackTimer.Interval = _timeoutSeconds * 1000;
                _fallbackTimer?.Start();
            }
        }

        /// <summary>
        /// Takes one reading at once and then one every 5 seconds, so _lastScreenStateChange
        /// follows changes to within about 5 seconds.
        /// </summary>
        private void SetupScreenBrightnessMonitoring()
        {
            UpdateScreenBrightness();

            _screenBrightnessTimer = new System.Timers.Timer(5 * 1000);
            _screenBrightnessTimer.Elapsed += (sender, e) => UpdateScreenBrightness();
            _screenBrightnessTimer.AutoReset = true;
            _screenBrightnessTimer.Start();
        }

        /// <summary>
        /// Reads the brightness setting and the screen state. Any failure is swallowed and leaves
        /// the previous reading in place.
        /// </summary>
        private void UpdateScreenBrightness()
        {
            try
            {
                PowerManager? powerManager = (PowerManager?)GetSystemService(Context.PowerService);
                global::Android.Views.WindowManager? windowManager = (global::Android.Views.WindowManager?)GetSystemService(Context.WindowService);

                if (windowManager != null && powerManager != null)
                {
                    // 系统亮度设置的取值为 0-255
                    float brightness = global::Android.Provider.Settings.System.GetFloat(ContentResolver, global::Android.Provider.Settings.System.ScreenBrightness, 0f) / 255f;
                    bool isScreenOn = powerManager.IsScreenOn;
                    if (!isScreenOn) brightness = 0f;

                    // Example: a setting of 128 gives 0.502. Turning the screen off makes it 0, a
                    // change above 0.01, so the change time is set to now.
                    if (Math.Abs(brightness - _lastScreenBrightness) > 0.01f)
                    {
                        _lastScreenBrightness = brightness;
                        _lastScreenStateChange = DateTime.Now;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
        {
        }

        private void OnInactivityUpdate(object? sender, System.Timers.ElapsedEventArgs e)
        {
            TimeSpan inactivityDuration = DateTime.Now - _lastMovementTime;
        }

        /// <summary>
        /// Fires once the countdown passes with no movement, confirm, cancel, shake or extend in
        /// between.
        /// </summary>
        private void OnInactivityTimeout(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // 夜间模式时段内暂停检测：不发提醒，重新开始计时
            if (NightModeService.ShouldPauseDetectionAsync().GetAwaiter().GetResult())
            {
                _inactivityTimer?.Stop();
                if (_inactivityTimer != null) _inactivityTimer.Interval = _timeoutSeconds * 1000;
                _inactivityTimer?.Start();
                return;
            }

            // First alert of the chain. The 30 second timer below then runs OnNotificationTimeout,
            // which either posts the next alert with a new timer or moves on to the SMS step.
            SendNotification();

            _notificationTimer = new System.Timers.Timer(30 * 1000);
            _notificationTimer.Elapsed += OnNotificationTimeout;
            _notificationTimer.AutoReset = false;
            _notificationTimer.Start();
        }

        /// <summary>
        /// Fire-and-forget read of the MaxReminders setting on the thread pool. A missing value
        /// yields 3 and an unparsable one keeps the current value. Any parsed int, including 0 or a
        /// negative, is taken as is, which makes every alert strong.
        /// </summary>
        private void LoadMaxRemindersSetting()
        {
            Task.Run(async () =>
            {
                try
                {
                    DatabaseService database = DatabaseHelper.Database;
                    string maxRemindersStr = await database.GetSettingAsync("MaxReminders", "3");
                    if (int.TryParse(maxRemindersStr, out int maxReminders))
                    {
                        _maxReminders = maxReminders;
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Runs 30 seconds after each alert. It does nothing once a reset has cleared
        /// _notificationSent or the SMS step has finished.
        /// </summary>
        private void OnNotificationTimeout(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (_notificationSent && !_smsSent)
            {
                TimeSpan inactivityDuration = DateTime.Now - _lastMovementTime;

                bool canSendSms = false;
                // Trace with timeout 60 and three reminders, timed from the last movement. Alert 1
                // comes at 60 s. At 90 s, 90 > 120 fails, so alert 2 follows. At 120 s, 120 > 120
                // fails, so alert 3 follows, now strong. At 150 s the count is no longer below 3
                // and 150 > 60, so the SMS step starts and the send follows at about 180 s.
                if (_notificationCount < _maxReminders)
                {
                    canSendSms = inactivityDuration.TotalSeconds > _timeoutSeconds * 2;
                }
                else
                {
                    canSendSms = inactivityDuration.TotalSeconds > _timeoutSeconds;
                }

                if (canSendSms)
                {
                    // BatteryService decides whether SMS may be sent. When it may not, only a
                    // local notice is shown.
                    bool isSmsEnabled = BatteryService.IsSmsEnabled();
                    if (isSmsEnabled)
                    {
                        // Neither SMS branch creates a new alert timer, so alerts stop here. The
                        // chain starts again only after a reset restarts the countdown.
                        _smsSendTimer = new System.Timers.Timer(SMS_SEND_DELAY * 1000);
                        _smsSendTimer.Elapsed += OnSmsSendDelayTimeout;
                        _smsSendTimer.AutoReset = false;
                        _smsSendTimer.Start();

                        // Posted after the timer starts. Its cancel action reaches the service as
                        // CANCEL_SMS_SEND through NotificationReceiver.
                        SendSmsDelayNotification();
                    }
                    else
                    {
                        SendLowBatterySmsDisabledNotification();
                    }
                }
                else
                {
                    // Limit not reached yet: another alert, which SendNotification may make
                    // strong, and another 30 second check.
                    SendNotification();

                    _notificationTimer = new System.Timers.Timer(30 * 1000);
                    _notificationTimer.Elapsed += OnNotificationTimeout;
                    _notificationTimer.AutoReset = false;
                    _notificationTimer.Start();
                }
            }
        }

        /// <summary>
        /// Posts notice 5 and marks SMS as done, so later checks in OnNotificationTimeout do
        /// nothing until a reset clears the flag.
        /// </summary>
        private void SendLowBatterySmsDisabledNotification()
        {
            string channelId = "low_battery_sms_disabled_channel";
            string channelName = "低电量短信禁用";

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new AndroidApp.NotificationChannel(channelId, channelName, AndroidApp.NotificationImportance.High)
                {
                    Description = "低电量模式下短信功能已禁用"
                };
                var manager = (AndroidApp.NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 低电量模式")
                .SetContentText("设备电量偏低，为了节省电量，短信发送功能已禁用，仅保留本地提醒")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetPriority((int)AndroidApp.NotificationPriority.High)
                .SetAutoCancel(true);

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(5, builder.Build());

            _smsSent = true;
        }

        private void OnSmsSendDelayTimeout(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // The 30 second grace period gives the cancel action time to work. Cancel, confirm,
            // movement and shake all clear _notificationSent or dispose this timer, so the send is
            // skipped. Night mode pauses the send as well.
            if (_notificationSent && !_smsSent && !NightModeService.ShouldPauseSmsAsync().GetAwaiter().GetResult())
            {
                SendEmergencySms();
            }
        }

        /// <summary>
        /// Posts notice 4 with a cancel action. The movement, shake and confirm paths in the
        /// service remove it by id.
        /// </summary>
        private void SendSmsDelayNotification()
        {
            string channelId = "sms_delay_channel";
            string channelName = "短信发送延迟";

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new AndroidApp.NotificationChannel(channelId, channelName, AndroidApp.NotificationImportance.High)
                {
                    Description = "紧急短信发送延迟通知"
                };
                var manager = (AndroidApp.NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            // The broadcast is addressed to NotificationReceiver, which turns it into a
            // CANCEL_SMS_SEND start of the service.
            Intent cancelIntent = new Intent(this, typeof(NotificationReceiver));
            cancelIntent.SetAction("CANCEL_SMS_SEND");
            AndroidApp.PendingIntent cancelPendingIntent = AndroidApp.PendingIntent.GetBroadcast(
                this, 0, cancelIntent, AndroidApp.PendingIntentFlags.Immutable);

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 紧急短信即将发送")
                .SetContentText($"{SMS_SEND_DELAY}秒后将发送紧急短信，点击取消发送")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetPriority((int)AndroidApp.NotificationPriority.High)
                .SetAutoCancel(true)
                .AddAction(Resource.Mipmap.ok, "取消发送", cancelPendingIntent);

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(4, builder.Build());
        }

        /// <summary>
        /// Drops all escalation: the pending alert and SMS timers are disposed, and the flags and
        /// the count are cleared.
        /// </summary>
        private void ResetTimers()
        {
            // Stopping and starting again restarts the full interval, without any extension. Any
            // timer that already fired, and so stopped, is started again here.
            _inactivityTimer?.Stop();
            if (_inactivityTimer != null) _inactivityTimer.Interval = _timeoutSeconds * 1000;
            _inactivityTimer?.Start();

            // Disposed rather than only stopped, because each escalation step creates a fresh
            // timer.
            if (_notificationTimer != null)
            {
                _notificationTimer.Stop();
                _notificationTimer.Dispose();
                _notificationTimer = null;
            }

            if (_smsSendTimer != null)
            {
                _smsSendTimer.Stop();
                _smsSendTimer.Dispose();
                _smsSendTimer = null;
            }

            // This timer exists only in fallback mode.
            if (_fallbackTimer != null)
            {
                _fallbackTimer.Stop();
                _fallbackTimer.Interval = _timeoutSeconds * 1000;
                _fallbackTimer.Start();
            }

            // Clearing the flags makes any alert or SMS timeout that was already raised skip its
            // work when it checks them.
            _notificationSent = false;
            _smsSent = false;
            _notificationCount = 0;
        }

        /// <summary>
        /// Builds the ongoing status notification for StartForeground on a default-importance
        /// channel. ConfirmShakeSafety, NotificationReceiver and GyroscopeWorker post on the same
        /// channel id.
        /// </summary>
        private AndroidApp.Notification CreateNotification()
        {
            string channelId = "gyroscope_service_channel";
            string channelName = "陀螺仪监测服务";

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new AndroidApp.NotificationChannel(channelId, channelName, AndroidApp.NotificationImportance.Default)
                {
                    Description = "持续监测陀螺仪数据，异常将触发提醒"
                };
                var manager = (AndroidApp.NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            Intent mainIntent = new Intent(this, typeof(MainActivity));
            AndroidApp.PendingIntent pendingIntent = AndroidApp.PendingIntent.GetActivity(
                this, 0, mainIntent, AndroidApp.PendingIntentFlags.Immutable);

            return new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 紧急监测")
                .SetContentText("陀螺仪已启动，异常时将触发提醒")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetContentIntent(pendingIntent)
                .SetOngoing(true)
                .Build();
        }

        /// <summary>
        /// Posts the inactivity alert as notification 2, so each new alert replaces the previous
        /// one, and marks an alert as outstanding.
        /// </summary>
        private void SendNotification()
        {
            _notificationCount++;

            string channelId, channelName;
            AndroidApp.NotificationImportance importance;
            string message;

            // With the default of 3, alerts 1 and 2 use the mild channel and alert 3 onward uses
            // the strong one.
            if (_notificationCount < _maxReminders)
            {
                channelId = "gyroscope_mild_alert_channel";
                channelName = "温和提醒";
                importance = AndroidApp.NotificationImportance.Default;
                message = "长时间未检测到移动，需要帮助吗？";
            }
            else
            {
                channelId = "gyroscope_strong_alert_channel";
                channelName = "强提醒";
                importance = AndroidApp.NotificationImportance.High;
                message = "紧急：长时间未检测到移动！请立即确认安全，否则将发送紧急短信！";
            }

            // Each style has its own channel, since a channel's importance is fixed once it is
            // created.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new AndroidApp.NotificationChannel(channelId, channelName, importance)
                {
                    Description = "陀螺仪无活动警报"
                };
                var manager = (AndroidApp.NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }

            Intent intent = new Intent(this, typeof(NotificationReceiver));
            intent.SetAction("CONFIRM_NOTIFICATION");
            // Both actions use request code 0. The two intents differ in action, so they yield
            // separate PendingIntents.
            AndroidApp.PendingIntent confirmPendingIntent = AndroidApp.PendingIntent.GetBroadcast(
                this, 0, intent, AndroidApp.PendingIntentFlags.Immutable);

            Intent extendIntent = new Intent(this, typeof(NotificationReceiver));
            extendIntent.SetAction("EXTEND_DETECTION");
            AndroidApp.PendingIntent extendPendingIntent = AndroidApp.PendingIntent.GetBroadcast(
                this, 0, extendIntent, AndroidApp.PendingIntentFlags.Immutable);

            NotificationCompat.Builder builder = new NotificationCompat.Builder(this, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 警报")
                .SetContentText(message)
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetPriority((int)AndroidApp.NotificationPriority.High)
                .SetAutoCancel(true)
                .AddAction(Resource.Mipmap.ok, "确认安全", confirmPendingIntent)
                .AddAction(Resource.Mipmap.ok, "延长10分钟", extendPendingIntent);

            // Strong alerts also open full screen through the confirm intent and vibrate: wait 0
            // ms, 500 ms on, 100 ms off, 500 ms on.
            if (_notificationCount >= _maxReminders)
            {
                builder.SetFullScreenIntent(confirmPendingIntent, true);
                builder.SetVibrate(new long[] { 0, 500, 100, 500 });
            }

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(2, builder.Build());

            // Set after posting. The shake, movement and timeout paths all read it.
            _notificationSent = true;
        }

        /// <summary>
        /// Sends to every stored contact on the thread pool and returns at once. With no contacts
        /// it returns without setting _smsSent.
        /// </summary>
        private void SendEmergencySms()
        {
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        DatabaseService database = DatabaseHelper.Database;
                        var emergencyContacts = await database.GetAllContactsAsync();
                        if (emergencyContacts == null || emergencyContacts.Count == 0)
                        {
                            return;
                        }

                        // Contacts are sent one after another with a 1 second pause. _smsSent
                        // becomes true only after the last one.
                        foreach (var contact in emergencyContacts)
                        {
                            await SendSmsToContactAsync(contact.PhoneNumber, contact.Name);
                            await Task.Delay(1000);
                        }

                        _smsSent = true;
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the message from the stored template and user name, sends it, and records the
        /// result in SMS history. Blank numbers are skipped with no record.
        /// </summary>
        private async Task SendSmsToContactAsync(string phoneNumber, string contactName = "")
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return;
            }

            try
            {
                DateTime startTime = DateTime.Now;
                DatabaseService database = DatabaseHelper.Database;

                string smsContent = "一条重要通知，我是#用户名，我长时间没有活动了，快来确认下我的身体状况";
                // The stored template is used when present. The built-in text is only the default
                // when none is set.
                string smsTemplate = await database.GetSettingAsync("SmsTemplate", smsContent);
                string userName = await database.GetSettingAsync("UserName", "用户");

                TimeSpan inactivityDuration = DateTime.Now - _lastMovementTime;
                // Example: 1 hour 5 minutes 30 seconds of inactivity gives 1小时5分钟30秒.
                string formattedDuration = $"{inactivityDuration.Hours}小时{inactivityDuration.Minutes}分钟{inactivityDuration.Seconds}秒";

                // Replaces #用户名 with the user name and fills {ContactName}, {InactivityDuration}
                // and {CurrentTime}. A template without these is sent unchanged.
                string message = smsTemplate
                    .Replace("#用户名", userName)
                    .Replace("{ContactName}", contactName)
                    .Replace("{InactivityDuration}", formattedDuration)
                    .Replace("{CurrentTime}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // 模板替换后可能超过单条短信长度，按多条拆分发送
                var smsManager = global::Android.Telephony.SmsManager.Default!;
                smsManager.SendMultipartTextMessage(phoneNumber, null, smsManager.DivideMessage(message), null, null);

                // Measured from before the settings reads, so it includes the database time as
                // well as the send call.
                int sendDuration = (int)(DateTime.Now - startTime).TotalMilliseconds;

                // Status is true once the send call returns without throwing. No sent or delivery
                // intents are passed, so delivery itself is not recorded.
                SmsHistory smsHistory = new SmsHistory
                {
                    SendTime = startTime,
                    RecipientNumber = phoneNumber,
                    Content = message,
                    Status = true,
                    IsTest = false,
                    SendDuration = sendDuration
                };

                await database.AddSmsHistoryAsync(smsHistory);
            }
            catch (Exception ex)
            {
                // On any error, a record with fixed text and a zero duration is stored instead of
                // the message.
                SmsHistory failedHistory = new SmsHistory
                {
                    SendTime = DateTime.Now,
                    RecipientNumber = phoneNumber,
                    Content = "紧急短信发送失败",
                    Status = false,
                    IsTest = false,
                    SendDuration = 0
                };

                await DatabaseHelper.Database.AddSmsHistoryAsync(failedHistory);
            }
        }

        /// <summary>
        /// Removes the foreground notification, stops sensor events, disposes every timer and
        /// clears the escalation state.
        /// </summary>
        public override void OnDestroy()
        {
            StopForeground(true);

            if (_sensorManager != null)
            {
                _sensorManager.UnregisterListener(this);
            }

            if (_inactivityTimer != null)
            {
                _inactivityTimer.Stop();
                _inactivityTimer.Dispose();
                _inactivityTimer = null;
            }

            if (_notificationTimer != null)
            {
                _notificationTimer.Stop();
                _notificationTimer.Dispose();
                _notificationTimer = null;
            }

            if (_smsSendTimer != null)
            {
                _smsSendTimer.Stop();
                _smsSendTimer.Dispose();
                _smsSendTimer = null;
            }

            if (_fallbackTimer != null)
            {
                _fallbackTimer.Stop();
                _fallbackTimer.Dispose();
                _fallbackTimer = null;
            }

            if (_screenBrightnessTimer != null)
            {
                _screenBrightnessTimer.Stop();
                _screenBrightnessTimer.Dispose();
                _screenBrightnessTimer = null;
            }

            if (_inactivityUpdateTimer != null)
            {
                _inactivityUpdateTimer.Stop();
                _inactivityUpdateTimer.Dispose();
                _inactivityUpdateTimer = null;
            }

            _notificationSent = false;
            _smsSent = false;
            _notificationCount = 0;
            _shakeBuffer.Clear();

            base.OnDestroy();
        }
    }

    /// <summary>
    /// WorkManager worker that starts the service again from stored settings when it is not found
    /// running.
    /// </summary>
    public class GyroscopeWorker : Worker
    {
        public GyroscopeWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
        }

        public override ListenableWorker.Result DoWork()
        {
            if (!IsServiceRunning(typeof(GyroscopeService)))
            {
                try
                {
                    Intent serviceIntent = new Intent(ApplicationContext, typeof(GyroscopeService));
                    // Settings come from shared preferences, with the same defaults the service
                    // uses for missing extras.
                    var sharedPrefs = ApplicationContext!.GetSharedPreferences("liangleme_Prefs", FileCreationMode.Private);
                    var contactNumber = sharedPrefs!.GetString("ContactNumber", string.Empty);
                    // Stored as a float and widened to double, so the extra's type matches
                    // GetDoubleExtra in the service. For example, 0.1f becomes about
                    // 0.10000000149.
                    double threshold = sharedPrefs.GetFloat("Threshold", 0.1f);
                    var timeout = sharedPrefs.GetInt("Timeout", 60);

                    serviceIntent.PutExtra("ContactNumber", contactNumber);
                    serviceIntent.PutExtra("Threshold", threshold);
                    serviceIntent.PutExtra("Timeout", timeout);

                    // From Android 8 a background start must be a foreground service start, which
                    // the service completes by calling StartForeground in OnStartCommand.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        ApplicationContext.StartForegroundService(serviceIntent);
                    }
                    else
                    {
                        ApplicationContext.StartService(serviceIntent);
                    }

                    SendRestartNotification();
                    return Result.InvokeSuccess();
                }
                catch (Exception)
                {
                    // Retry asks WorkManager to run this work again later.
                    return Result.InvokeRetry();
                }
            }
            return Result.InvokeSuccess();
        }

        /// <summary>
        /// Matches by class name suffix, so any running service whose class name ends in
        /// GyroscopeService counts.
        /// </summary>
        private bool IsServiceRunning(Type serviceType)
        {
            AndroidApp.ActivityManager? activityManager = (AndroidApp.ActivityManager?)ApplicationContext!.GetSystemService(Context.ActivityService);

            foreach (AndroidApp.ActivityManager.RunningServiceInfo serviceInfo in activityManager!.GetRunningServices(int.MaxValue)!)
            {
                if (serviceInfo.Service!.ClassName.EndsWith(serviceType.Name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Posts a dismissible notice with id 3 on the service's status channel.
        /// </summary>
        private void SendRestartNotification()
        {
            string channelId = "gyroscope_service_channel";

            NotificationCompat.Builder builder = new NotificationCompat.Builder(ApplicationContext!, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 服务已重启")
                .SetContentText("紧急监控服务已自动重启")
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetAutoCancel(true);

            var notificationManager = NotificationManagerCompat.From(ApplicationContext!);
            notificationManager.Notify(3, builder.Build());
        }
    }

    /// <summary>
    /// Not exported. The service's notifications reach it through PendingIntents addressed to this
    /// class.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [AndroidApp.IntentFilter(new[] { "CONFIRM_NOTIFICATION", "EXTEND_DETECTION", "CANCEL_SMS_SEND" })]
    public class NotificationReceiver : BroadcastReceiver
    {
        // Turns notification button presses into service start intents, then updates notification
        // 1 with a matching status text.
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == "CONFIRM_NOTIFICATION")
            {
                Intent serviceIntent = new Intent(context, typeof(GyroscopeService));
                serviceIntent.SetAction("USER_CONFIRMED_SAFE");
                // A plain start with only an action: OnStartCommand handles it in its action
                // branches and returns before any setup.
                context.StartService(serviceIntent);

                UpdateServiceNotification(context, "安全已确认，继续监测");
            }
            else if (intent.Action == "EXTEND_DETECTION")
            {
                Intent serviceIntent = new Intent(context, typeof(GyroscopeService));
                serviceIntent.SetAction("EXTEND_DETECTION");
                // Fixed at 10 minutes, matching the button label in SendNotification.
                serviceIntent.PutExtra("EXTEND_MINUTES", 10);
                context.StartService(serviceIntent);

                UpdateServiceNotification(context, "检测已延长10分钟");
            }
            else if (intent.Action == "CANCEL_SMS_SEND")
            {
                Intent serviceIntent = new Intent(context, typeof(GyroscopeService));
                serviceIntent.SetAction("CANCEL_SMS_SEND");
                context.StartService(serviceIntent);

                UpdateServiceNotification(context, "紧急短信发送已取消");
            }
        }

        // Rebuilds notification 1 with the same look as CreateNotification. On Android 8 and later
        // it relies on the channel that CreateNotification created.
        private void UpdateServiceNotification(Context context, string message)
        {
            string channelId = "gyroscope_service_channel";

            Intent mainIntent = new Intent(context, typeof(MainActivity));
            AndroidApp.PendingIntent pendingIntent = AndroidApp.PendingIntent.GetActivity(
                context, 0, mainIntent, AndroidApp.PendingIntentFlags.Immutable);

            NotificationCompat.Builder builder = new NotificationCompat.Builder(context, channelId)
                .SetContentTitle("Sports Monitoring Reminder - 紧急监测")
                .SetContentText(message)
                .SetSmallIcon(Resource.Mipmap.ok)
                .SetContentIntent(pendingIntent)
                .SetOngoing(true);

            var notificationManager = NotificationManagerCompat.From(context);
            notificationManager.Notify(1, builder.Build());
        }
    }
}
