/*
 * Keeps one process-wide battery mode, worked out from the charge level, the charging state and
 * two user switches. Other code uses that mode to scale its sampling rate and timeout, and to
 * decide whether SMS may be sent. StartMonitoring subscribes to MAUI battery updates and
 * recomputes the mode at once. Each battery event and each change to either switch runs the same
 * UpdateBatteryMode, which raises OnBatteryModeChanged only when the mode actually differs. All
 * state is static, so every caller sees one mode, and it stays Normal until StartMonitoring or a
 * switch change first runs the update.
 */
using Android.Content;
using Microsoft.Maui.Devices;
using System;
using static liangleme.Data.DatabaseHelper;

namespace liangleme.Services
{
    public class BatteryService
    {
        /// <summary>
        /// Only UpdateBatteryMode rewrites this, so before any update the adjust methods behave as
        /// in Normal mode.
        /// </summary>
        private static BatteryMode _currentMode = BatteryMode.Normal;
        /// <summary>
        /// Guards against subscribing the battery handler twice; StartMonitoring sets it and
        /// StopMonitoring clears it.
        /// </summary>
        private static bool _isMonitoring = false;
        /// <summary>
        /// Set either by callers through the property or forced on by UpdateBatteryMode at low
        /// charge; once forced on, it stays on until a caller sets the property to false.
        /// </summary>
        private static bool _isPowerSavingModeEnabled = false;
        private static bool _isLowBatteryAutoEnable = true;

        public static BatteryMode CurrentMode => _currentMode;

        /// <summary>
        /// 是否启用省电模式
        /// </summary>
        public static bool IsPowerSavingModeEnabled
        {
            get => _isPowerSavingModeEnabled;
            set
            {
                // Only a real change triggers a recompute, and even then the event fires only if
                // the resulting mode differs.
                if (_isPowerSavingModeEnabled != value)
                {
                    _isPowerSavingModeEnabled = value;
                    // Reads live battery values rather than the last event, so the mode is
                    // recomputed even when monitoring has not been started.
                    UpdateBatteryMode(Microsoft.Maui.Devices.Battery.ChargeLevel, Microsoft.Maui.Devices.Battery.State);
                }
            }
        }

        /// <summary>
        /// 是否启用低电量自动省电
        /// </summary>
        public static bool IsLowBatteryAutoEnable
        {
            get => _isLowBatteryAutoEnable;
            set
            {
                if (_isLowBatteryAutoEnable != value)
                {
                    _isLowBatteryAutoEnable = value;
                    UpdateBatteryMode(Microsoft.Maui.Devices.Battery.ChargeLevel, Microsoft.Maui.Devices.Battery.State);
                }
            }
        }

        /// <summary>
        /// 启动电池监听
        /// </summary>
        public static void StartMonitoring()
        {
            // Repeated calls do nothing, which keeps a single subscription and one recompute per
            // battery event.
            if (!_isMonitoring)
            {
                Microsoft.Maui.Devices.Battery.BatteryInfoChanged += OnBatteryInfoChanged;
                _isMonitoring = true;
                // Computes the mode immediately instead of waiting for the first battery change
                // event.
                UpdateBatteryMode(Microsoft.Maui.Devices.Battery.ChargeLevel, Microsoft.Maui.Devices.Battery.State);
            }
        }

        /// <summary>
        /// 停止电池监听
        /// </summary>
        public static void StopMonitoring()
        {
            if (_isMonitoring)
            {
                // Unsubscribing keeps the last computed mode, and the adjust methods keep using
                // it.
                Microsoft.Maui.Devices.Battery.BatteryInfoChanged -= OnBatteryInfoChanged;
                _isMonitoring = false;
            }
        }

        /// <summary>
        /// 电池状态变化回调
        /// </summary>
        private static void OnBatteryInfoChanged(object sender, BatteryInfoChangedEventArgs e)
        {
            UpdateBatteryMode(e.ChargeLevel, e.State);
        }

        /// <summary>
        /// 更新电池模式
        /// </summary>
        private static void UpdateBatteryMode(double chargeLevel, BatteryState batteryState)
        {
            // Remembered so the event below fires only on an actual transition.
            var oldMode = _currentMode;
            BatteryMode newMode;

            // 优先级：手动省电 > 低电量自动省电(<10%) > 充电模式 > 正常模式
            if (_isLowBatteryAutoEnable && chargeLevel < 0.10 && batteryState != BatteryState.Charging && batteryState != BatteryState.Full)
            {
                // 低电量自动启用省电模式
                _isPowerSavingModeEnabled = true;
            }

            // Example: at charge 0.08 while discharging, with auto enable on, the flag is forced
            // and the mode is PowerSaving. At 0.15 unplugged with the flag off, the mode is
            // LowBattery. At 0.15 while Charging, the mode is Charging.
            if (_isPowerSavingModeEnabled)
            {
                newMode = BatteryMode.PowerSaving;
            }
            else if (batteryState == BatteryState.Charging || batteryState == BatteryState.Full)
            {
                newMode = BatteryMode.Charging;
            }
            else if (chargeLevel < 0.20)
            {
                newMode = BatteryMode.LowBattery;
            }
            else
            {
                newMode = BatteryMode.Normal;
            }

            _currentMode = newMode;

            // 当模式发生变化时触发事件
            if (oldMode != _currentMode)
            {
                // Sender is null because the event is static.
                OnBatteryModeChanged?.Invoke(null, new BatteryModeChangedEventArgs(_currentMode));
            }
        }

        /// <summary>
        /// 电池模式变化事件
        /// </summary>
        public static event EventHandler<BatteryModeChangedEventArgs> OnBatteryModeChanged;

        /// <summary>
        /// 根据当前电池模式调整采样率
        /// </summary>
        /// <param name="baseSamplingRate">底层采样率</param>
        /// <returns>调整后的采样率</returns>
        public static int GetAdjustedSamplingRate(int baseSamplingRate)
        {
            // LowBattery and PowerSaving ignore the base and return 3. Charging shifts the base
            // one step: 3 becomes 2 and 2 becomes 1, while any other value, including 1, passes
            // through unchanged.
            switch (_currentMode)
            {
                case BatteryMode.LowBattery:
                    // 低电量模式下，使用慢速采样率
                    return 3;
                case BatteryMode.PowerSaving:
                    // 省电模式下，使用慢速采样率
                    return 3;
                case BatteryMode.Charging:
                    // 充电模式下，使用更高的采样率
                    return baseSamplingRate switch
                    {
                        3 => 2,
                        2 => 1,
                        _ => baseSamplingRate
                    };
                default:
                    // 正常模式下，使用原始采样率
                    return baseSamplingRate;
            }
        }

        /// <summary>
        /// 根据当前电池模式调整超时时间
        /// </summary>
        /// <param name="baseTimeoutSeconds">底层超时时间（秒）</param>
        /// <returns>调整后的超时时间（秒）</returns>
        public static int GetAdjustedTimeout(int baseTimeoutSeconds)
        {
            // Example with base 60: LowBattery gives 120, PowerSaving 180, Charging max(42, 30) =
            // 42, and Normal 60. Because Charging has a floor of 30, a base of 20 gives 30, longer
            // than the Normal result.
            switch (_currentMode)
            {
                case BatteryMode.LowBattery:
                    // 低电量模式下，延长超时时间（节电）
                    return baseTimeoutSeconds * 2;
                case BatteryMode.PowerSaving:
                    // 省电模式下，大幅延长超时时间
                    return baseTimeoutSeconds * 3;
                case BatteryMode.Charging:
                    // 充电模式下，缩短超时时间（提高响应速度）
                    return Math.Max((int)(baseTimeoutSeconds * 0.7), 30);
                default:
                    return baseTimeoutSeconds;
            }
        }

        /// <summary>
        /// 电池模式下是否启用短信发送
        /// </summary>
        /// <returns>是否启用短信</returns>
        public static bool IsSmsEnabled()
        {
            // 低电量模式下禁用短信发送
            return _currentMode != BatteryMode.LowBattery;
        }
    }

    /// <summary>
    /// 电池模式变化事件参数
    /// </summary>
    public class BatteryModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the mode after the change, so handlers that need the previous mode must
        /// track it themselves.
        /// </summary>
        public BatteryMode NewMode { get; }

        public BatteryModeChangedEventArgs(BatteryMode newMode)
        {
            NewMode = newMode;
        }
    }
}
