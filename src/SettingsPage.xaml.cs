/*
 * Shows the app's stored settings in the page's controls and writes each one back to the settings
 * table through DatabaseHelper when the user edits it. Durations are stored as total seconds plus
 * a unit name, and the unit only controls how the number is shown and typed. LoadSettings unhooks
 * the sensitivity and weekday handlers while it fills those controls, so loading does not write
 * back over stored values. Validated values are stored. Out-of-range or unparsable input brings up
 * an alert and resets the field to a default, which is not saved. Power-saving flags are pushed to
 * BatteryService on load and on toggle, and a test SMS can be sent and logged to SMS history.
 */
using liangleme.Data;
using liangleme.Services;

namespace liangleme;

public partial class SettingsPage : ContentPage
{
    // 暂存用户选择的备份文件路径
    private string? _selectedBackupPath;

    /// <summary>
    /// InitializeComponent must run first so the named controls exist before LoadSettings touches
    /// them. LoadSettings is async void, so the constructor returns at its first await and the
    /// remaining controls fill in as each stored value arrives.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        LoadSettings();
        LoadBackupList();
    }

    /// <summary>
    /// 加载设置
    /// </summary>
    private async void LoadSettings()
    {
        // 显示设备信息
        DeviceBrandLabel.Text = $"设备品牌：{DeviceAdapterService.GetDeviceBrandName()}";
        // DisplayDeviceInfo, called further down, sets both labels again, and after that the guide
        // label holds the plain guide text without this prefix.
        AdaptationGuideLabel.Text = $"适配指南：{DeviceAdapterService.GetBrandSpecificGuide()}";

        // 加载用户姓名
        var userName = await DatabaseHelper.Database.GetSettingAsync("UserName", "");
        UserNameEntry.Text = userName;

        // 加载主题设置
        var theme = ThemeService.GetCurrentTheme();
        // Index order System, Light, Dark is the same mapping OnThemeChanged reverses; any other
        // ThemeMode shows as System.
        var themeIndex = theme switch
        {
            ThemeMode.System => 0,
            ThemeMode.Light => 1,
            ThemeMode.Dark => 2,
            _ => 0
        };
        ThemePicker.SelectedIndex = themeIndex;

        // 显示设备适配信息
        DisplayDeviceInfo();

        // 加载敏感度设置
        var sensitivity = await DatabaseHelper.Database.GetSettingAsync("Sensitivity", "中");
        // 加载时不触发敏感度变更事件，否则会覆盖用户手动设置的阈值
        SensitivityPicker.SelectedIndexChanged -= OnSensitivityChanged;
        // A stored value that is none of the three falls to index 1, the same as 中. Indices 0, 1
        // and 2 correspond to thresholds 0.1, 0.2 and 0.5 in OnSensitivityChanged.
        switch (sensitivity)
        {
            case "高":
                SensitivityPicker.SelectedIndex = 0;
                break;
            case "中":
                SensitivityPicker.SelectedIndex = 1;
                break;
            case "低":
                SensitivityPicker.SelectedIndex = 2;
                break;
            default:
                SensitivityPicker.SelectedIndex = 1;
                break;
        }
        SensitivityPicker.SelectedIndexChanged += OnSensitivityChanged;

        // 加载阈值设置
        var threshold = await DatabaseHelper.Database.GetSettingAsync("Threshold", "0.1");
        // The stored text is shown as is, without parsing; range checking happens only in
        // OnThresholdUnfocused.
        ThresholdEntry.Text = threshold;

        // 加载检测间隔设置
        var detectionIntervalSeconds = await DatabaseHelper.Database.GetSettingAsync("DetectionInterval", "86400");
        var detectionIntervalUnit = await DatabaseHelper.Database.GetSettingAsync("DetectionIntervalUnit", "小时");
        // The stored value is total seconds, and the unit only picks the display. The defaults,
        // 86400 with 小时, show 24 with unit index 2.
        var detectionSeconds = int.Parse(detectionIntervalSeconds);

        // 根据保存的单位转换为显示值
        int detectionDisplayValue = detectionSeconds;
        int detectionUnitIndex = 0; // 默认显示为秒

        // Division is integer, so 5400 seconds saved under 小时 shows as 1. A unit that matches no
        // case keeps the raw seconds with index 0, the seconds unit.
        switch (detectionIntervalUnit)
        {
            case "秒":
                detectionDisplayValue = detectionSeconds;
                detectionUnitIndex = 0;
                break;
            case "分钟":
                detectionDisplayValue = detectionSeconds / 60;
                detectionUnitIndex = 1;
                break;
            case "小时":
                detectionDisplayValue = detectionSeconds / 3600;
                detectionUnitIndex = 2;
                break;
            case "天":
                detectionDisplayValue = detectionSeconds / 86400;
                detectionUnitIndex = 3;
                break;
        }

        // 设置检测间隔显示
        DetectionIntervalEntry.Text = detectionDisplayValue.ToString();
        DetectionIntervalUnitPicker.SelectedIndex = detectionUnitIndex;

        // 加载提醒间隔设置
        var reminderIntervalSeconds = await DatabaseHelper.Database.GetSettingAsync("ReminderInterval", "1800");
        var reminderIntervalUnit = await DatabaseHelper.Database.GetSettingAsync("ReminderIntervalUnit", "分钟");
        // The defaults, 1800 with 分钟, show 30 with unit index 1.
        var reminderSeconds = int.Parse(reminderIntervalSeconds);

        // 根据保存的单位转换为显示值
        int reminderDisplayValue = reminderSeconds;
        int reminderUnitIndex = 0; // 默认显示为秒

        // Only three units are handled here, so a stored 天 or any other text shows the raw seconds
        // with index 0.
        switch (reminderIntervalUnit)
        {
            case "秒":
                reminderDisplayValue = reminderSeconds;
                reminderUnitIndex = 0;
                break;
            case "分钟":
                reminderDisplayValue = reminderSeconds / 60;
                reminderUnitIndex = 1;
                break;
            case "小时":
                reminderDisplayValue = reminderSeconds / 3600;
                reminderUnitIndex = 2;
                break;
        }

        // 设置提醒间隔显示
        ReminderIntervalEntry.Text = reminderDisplayValue.ToString();
        ReminderIntervalUnitPicker.SelectedIndex = reminderUnitIndex;

        // 加载最大提醒次数设置
        var maxReminders = await DatabaseHelper.Database.GetSettingAsync("MaxReminders", "3");
        MaxRemindersEntry.Text = maxReminders;

        // 加载夜间模式设置
        var nightModeEnabled = await DatabaseHelper.Database.GetSettingAsync("NightModeEnabled", "false");
        // bool.Parse accepts "True" and "False" in any case, which is the form the toggle handlers
        // write with bool.ToString.
        NightModeSwitch.IsToggled = bool.Parse(nightModeEnabled);

        // 加载夜间模式时间设置
        var startTimeStr = await DatabaseHelper.Database.GetSettingAsync("NightModeStartTime", "22:00:00");
        // TryParse reads the "hh:mm:ss" text that OnNightModeStartTimeChanged writes. If the
        // stored text does not parse, the picker keeps whatever time it already had.
        if (TimeSpan.TryParse(startTimeStr, out var startTime))
        {
            NightModeStartTimePicker.Time = startTime;
        }

        var endTimeStr = await DatabaseHelper.Database.GetSettingAsync("NightModeEndTime", "07:00:00");
        if (TimeSpan.TryParse(endTimeStr, out var endTime))
        {
            NightModeEndTimePicker.Time = endTime;
        }

        // 加载夜间模式星期设置
        var weekdaysStr = await DatabaseHelper.Database.GetSettingAsync("NightModeWeekdays", "1,2,3,4,5,6,7");
        // An empty stored string, which is what clearing all weekday boxes saves, means no day.
        var weekdays = weekdaysStr.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
        // 加载时不触发星期变更事件，否则各复选框会同时保存不完整的星期集合
        var weekdayChecks = new[] { MondayCheck, TuesdayCheck, WednesdayCheck, ThursdayCheck, FridayCheck, SaturdayCheck, SundayCheck };
        foreach (var check in weekdayChecks) check.CheckedChanged -= OnWeekdayCheckedChanged;
        // Day numbers run from 1 for Monday to 7 for Sunday, the same numbering
        // OnWeekdayCheckedChanged writes.
        MondayCheck.IsChecked = weekdays.Contains(1);
        TuesdayCheck.IsChecked = weekdays.Contains(2);
        WednesdayCheck.IsChecked = weekdays.Contains(3);
        ThursdayCheck.IsChecked = weekdays.Contains(4);
        FridayCheck.IsChecked = weekdays.Contains(5);
        SaturdayCheck.IsChecked = weekdays.Contains(6);
        SundayCheck.IsChecked = weekdays.Contains(7);
        foreach (var check in weekdayChecks) check.CheckedChanged += OnWeekdayCheckedChanged;

        // 加载提醒方式设置
        var reminderMode = await DatabaseHelper.Database.GetSettingAsync("ReminderMode", "震动+铃声");
        // IndexOf returns -1 when the stored text is not one of the picker items, which leaves the
        // picker with no selection; OnReminderModeChanged ignores -1.
        ReminderModePicker.SelectedIndex = ReminderModePicker.Items.IndexOf(reminderMode);

        // 加载短信相关设置
        var smsTemplate = await DatabaseHelper.Database.GetSettingAsync("SmsTemplate",
            "一条重要通知，我是#用户名，我长时间没有活动了，快来确认下我的身体状况");
        SmsTemplateEditor.Text = smsTemplate;

        var smsSendDelay = await DatabaseHelper.Database.GetSettingAsync("SmsSendDelay", "30");
        SmsSendDelayEntry.Text = smsSendDelay;

        // 加载省电模式设置
        var powerSavingMode = await DatabaseHelper.Database.GetSettingAsync("PowerSavingMode", "false");
        // The stored flag goes both to the switch and to BatteryService, so the service takes on
        // the saved state when this page loads and not only when the switch is toggled. The
        // low-battery flag below is handled the same way.
        PowerSavingSwitch.IsToggled = bool.Parse(powerSavingMode);
        // 初始化电池服务的省电模式状态
        BatteryService.IsPowerSavingModeEnabled = bool.Parse(powerSavingMode);

        // 加载低电量自动开启省电模式设置
        var lowBatteryAutoEnable =
            await DatabaseHelper.Database.GetSettingAsync("LowBatteryAutoEnable", "true");
        LowBatteryAutoEnableSwitch.IsToggled = bool.Parse(lowBatteryAutoEnable);
        // 初始化电池服务的低电量自动开启状态
        BatteryService.IsLowBatteryAutoEnable = bool.Parse(lowBatteryAutoEnable);
    }

    /// <summary>
    /// 显示设备适配信息
    /// </summary>
    private void DisplayDeviceInfo()
    {
        // This sets the brand and guide labels; the guide label gets the guide text alone, with no
        // prefix.
        var deviceBrand = DeviceAdapterService.GetDeviceBrandName();
        DeviceBrandLabel.Text = $"设备品牌：{deviceBrand}";

        var brandGuide = DeviceAdapterService.GetBrandSpecificGuide();
        AdaptationGuideLabel.Text = brandGuide;
    }

    /// <summary>
    /// 主题变更事件
    /// </summary>
    private void OnThemeChanged(object sender, EventArgs e)
    {
        // -1 means no item is selected, so there is nothing to apply.
        if (ThemePicker.SelectedIndex == -1)
            return;

        var theme = ThemePicker.SelectedIndex switch
        {
            0 => ThemeMode.System,
            1 => ThemeMode.Light,
            2 => ThemeMode.Dark,
            _ => ThemeMode.System
        };

        // Unlike the other handlers, this one writes nothing to the settings table; LoadSettings
        // reads the theme back from ThemeService.
        ThemeService.ApplyTheme(theme);
    }

    /// <summary>
    /// 打开电池优化设置
    /// </summary>
    private async void OnOpenBatterySettingsClicked(object sender, EventArgs e)
    {
        // The service returns false when it could not open the system page. The user is then told
        // to go there by hand, and the two handlers below follow the same pattern.
        var result = await DeviceAdapterService.OpenBatteryOptimizationSettingsAsync();
        if (!result)
        {
            await DisplayAlert("提示", "无法打开电池优化设置页面，请手动前往系统设置", "确定");
        }
    }

    /// <summary>
    /// 打开应用信息设置
    /// </summary>
    private async void OnOpenAppSettingsClicked(object sender, EventArgs e)
    {
        var result = await DeviceAdapterService.OpenBackgroundPermissionSettingsAsync();
        if (!result)
        {
            await DisplayAlert("提示", "无法打开应用信息设置页面，请手动前往系统设置", "确定");
        }
    }

    /// <summary>
    /// 打开自启动设置
    /// </summary>
    private async void OnOpenAutoStartSettingsClicked(object sender, EventArgs e)
    {
        var result = await DeviceAdapterService.OpenAutoStartSettingsAsync();
        if (!result)
        {
            await DisplayAlert("提示", "无法打开自启动设置页面，请手动前往系统设置", "确定");
        }
    }

    /// <summary>
    /// 敏感度变更事件
    /// </summary>
    private async void OnSensitivityChanged(object sender, EventArgs e)
    {
        if (SensitivityPicker.SelectedIndex == -1)
            return;

        // The picker's item text is saved unchanged, and LoadSettings later matches it against 高,
        // 中 and 低.
        var sensitivity = SensitivityPicker.SelectedItem.ToString();
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("Sensitivity", sensitivity, "传感器敏感度设置");

        // 自动调整阈值
        double threshold = 0.1;
        // Choosing 低 writes 0.5, which replaces any threshold typed by hand; item text outside the
        // three cases keeps 0.1.
        switch (sensitivity)
        {
            case "高":
                threshold = 0.1;
                break;
            case "中":
                threshold = 0.2;
                break;
            case "低":
                threshold = 0.5;
                break;
        }

        // The entry is updated as well, so the shown threshold matches the stored one.
        ThresholdEntry.Text = threshold.ToString();
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("Threshold", threshold.ToString(), "传感器波动范围阈值");
    }

    /// <summary>
    /// 阈值扩展失焦事件（处理Entry控件失去焦点事件）
    /// </summary>
    private async void OnThresholdUnfocused(object sender, FocusEventArgs e)
    {
        // A blank entry is ignored, and the stored threshold stays as it was.
        if (string.IsNullOrWhiteSpace(ThresholdEntry.Text))
            return;

        if (double.TryParse(ThresholdEntry.Text, out var value))
        {
            // The bounds are inclusive, so 0.01 and 1.0 are accepted. Out-of-range or unparsable
            // text resets the entry to 0.1 without saving, and the last valid stored value
            // remains.
            if (value < 0.01 || value > 1.0)
            {
                await DisplayAlert("提示", "阈值应在0.01到1.0之间", "确定");
                ThresholdEntry.Text = "0.1";
                return;
            }

            await DatabaseHelper.Database.AddOrUpdateSettingAsync("Threshold", value.ToString(), "传感器波动范围阈值");
        }
        else
        {
            await DisplayAlert("提示", "请输入有效的阈值数值", "确定");
            ThresholdEntry.Text = "0.1";
        }
    }

    /// <summary>
    /// 检测间隔输入失焦事件
    /// </summary>
    private async void OnDetectionIntervalUnfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DetectionIntervalEntry.Text))
            return;

        if (int.TryParse(DetectionIntervalEntry.Text, out var value))
        {
            // 根据选择的单位转换为秒
            var seconds = ConvertToSeconds(value, DetectionIntervalUnitPicker.SelectedItem?.ToString() ?? "秒");

            // Both bounds are inclusive: 5 seconds and 864000 seconds (10 days) pass, while 11 天,
            // which is 950400 seconds, is rejected.
            if (seconds < 5 || seconds > 864000) // 5秒到10天
            {
                await DisplayAlert("提示", "检测间隔应在5秒到10天之间", "确定");
                // The reset shows 60 seconds in the controls but stores nothing, so the stored
                // interval keeps its last valid value.
                DetectionIntervalEntry.Text = "60";
                DetectionIntervalUnitPicker.SelectedIndex = 0;
                return;
            }

            // Seconds and unit are saved together so LoadSettings can divide the seconds back into
            // the chosen unit.
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("DetectionInterval", seconds.ToString(), "检测间隔时间（秒）");
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("DetectionIntervalUnit", DetectionIntervalUnitPicker.SelectedItem?.ToString() ?? "秒", "检测间隔时间单位");
        }
        else
        {
            await DisplayAlert("提示", "请输入有效的检测间隔数值", "确定");
            DetectionIntervalEntry.Text = "60";
        }
    }

    /// <summary>
    /// 提醒间隔输入失焦事件
    /// </summary>
    private async void OnReminderIntervalUnfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ReminderIntervalEntry.Text))
            return;

        if (int.TryParse(ReminderIntervalEntry.Text, out var value))
        {
            // 根据选择的单位转换为秒
            var seconds = ConvertToSeconds(value, ReminderIntervalUnitPicker.SelectedItem?.ToString() ?? "秒");

            // Both bounds are inclusive, and 86400 seconds is 24 hours; 25 小时, which is 90000
            // seconds, is rejected.
            if (seconds < 5 || seconds > 86400) // 5秒到24小时
            {
                await DisplayAlert("提示", "提醒间隔应在5秒到24小时之间", "确定");
                ReminderIntervalEntry.Text = "30";
                ReminderIntervalUnitPicker.SelectedIndex = 0;
                return;
            }

            await DatabaseHelper.Database.AddOrUpdateSettingAsync("ReminderInterval", seconds.ToString(), "单次提醒间隔时间（秒）");
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("ReminderIntervalUnit", ReminderIntervalUnitPicker.SelectedItem?.ToString() ?? "秒", "提醒间隔时间单位");
        }
        else
        {
            await DisplayAlert("提示", "请输入有效的提醒间隔数值", "确定");
            ReminderIntervalEntry.Text = "30";
        }
    }

    /// <summary>
    /// 检测间隔单位变更事件
    /// </summary>
    private async void OnDetectionIntervalUnitChanged(object sender, EventArgs e)
    {
        if (DetectionIntervalUnitPicker.SelectedIndex == -1 || string.IsNullOrWhiteSpace(DetectionIntervalEntry.Text))
            return;

        if (int.TryParse(DetectionIntervalEntry.Text, out var value))
        {
            var unit = DetectionIntervalUnitPicker.SelectedItem.ToString();
            // The same 5 seconds–10 days range as the unfocus handler. A value outside it is not
            // stored, and the unit stays selected for the next entry.
            var seconds = ConvertToSeconds(value, unit);
            if (seconds < 5 || seconds > 864000) // 5秒到10天
            {
                await DisplayAlert("提示", "检测间隔应在5秒到10天之间", "确定");
                return;
            }
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("DetectionInterval", seconds.ToString(), "检测间隔时间（秒）");
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("DetectionIntervalUnit", unit, "检测间隔时间单位");
        }
    }

    /// <summary>
    /// 提醒间隔单位变更事件
    /// </summary>
    private async void OnReminderIntervalUnitChanged(object sender, EventArgs e)
    {
        if (ReminderIntervalUnitPicker.SelectedIndex == -1 || string.IsNullOrWhiteSpace(ReminderIntervalEntry.Text))
            return;

        if (int.TryParse(ReminderIntervalEntry.Text, out var value))
        {
            var unit = ReminderIntervalUnitPicker.SelectedItem.ToString();
            // The same 5 seconds–24 hours range as the unfocus handler; a value outside it is not
            // stored.
            var seconds = ConvertToSeconds(value, unit);
            if (seconds < 5 || seconds > 86400) // 5秒到24小时
            {
                await DisplayAlert("提示", "提醒间隔应在5秒到24小时之间", "确定");
                return;
            }
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("ReminderInterval", seconds.ToString(), "单次提醒间隔时间（秒）");
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("ReminderIntervalUnit", unit, "提醒间隔时间单位");
        }
    }

    /// <summary>
    /// 将指定单位的时间转换为秒
    /// </summary>
    private int ConvertToSeconds(int value, string unit)
    {
        // An unrecognized unit returns the value unchanged, the same as seconds. For example, 3
        // with 天 gives 259200.
        return unit switch
        {
            "秒" => value,
            "分钟" => value * 60,
            "小时" => value * 3600,
            "天" => value * 86400,
            _ => value
        };
    }

    /// <summary>
    /// 最大提醒次数输入失焦事件
    /// </summary>
    private async void OnMaxRemindersUnfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(MaxRemindersEntry.Text))
            return;

        if (int.TryParse(MaxRemindersEntry.Text, out var value))
        {
            // The bounds 1 to 10 are inclusive, and the reset value 3 matches the default
            // LoadSettings uses.
            if (value < 1 || value > 10)
            {
                await DisplayAlert("提示", "最大提醒次数应在1到10之间", "确定");
                MaxRemindersEntry.Text = "3";
                return;
            }

            await DatabaseHelper.Database.AddOrUpdateSettingAsync("MaxReminders", value.ToString(), "最大提醒次数");
        }
        else
        {
            await DisplayAlert("提示", "请输入有效的提醒次数数值", "确定");
            MaxRemindersEntry.Text = "3";
        }
    }

    /// <summary>
    /// 提醒方式变更事件
    /// </summary>
    private async void OnReminderModeChanged(object sender, EventArgs e)
    {
        if (ReminderModePicker.SelectedIndex == -1)
            return;

        var reminderMode = ReminderModePicker.SelectedItem.ToString();
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("ReminderMode", reminderMode, "提醒方式设置");
    }

    /// <summary>
    /// 用户姓名输入失焦事件
    /// </summary>
    private async void OnUserNameChanged(object sender, FocusEventArgs e)
    {
        // The name is trimmed before saving. A null or blank entry saves nothing, so the
        // previously stored name remains.
        var userName = UserNameEntry.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(userName))
        {
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("UserName", userName, "用户的姓名，用于紧急短信提醒");
        }
    }

    /// <summary>
    /// 短信模板变更事件
    /// </summary>
    private async void OnSmsTemplateChanged(object sender, EventArgs e)
    {
        var template = SmsTemplateEditor.Text;
        // Empty text is not saved; the editor gets the default template back, the same text
        // LoadSettings uses as its default.
        if (string.IsNullOrWhiteSpace(template))
        {
            await DisplayAlert("提示", "短信模板不能为空", "确定");
            SmsTemplateEditor.Text = "一条重要通知，我是#用户名，我长时间没有活动了，快来确认下我的身体状况";
            return;
        }

        // Length counts UTF-16 characters, so 140 Chinese characters fit. The truncated text is
        // put into the editor, but this call stores nothing.
        if (template.Length > 140)
        {
            await DisplayAlert("提示", "短信模板不能超过140个字符", "确定");
            SmsTemplateEditor.Text = template.Substring(0, 140);
            return;
        }

        await DatabaseHelper.Database.AddOrUpdateSettingAsync("SmsTemplate", template, "短信模板设置");
    }

    /// <summary>
    /// 短信发送延迟输入失焦事件
    /// </summary>
    private async void OnSmsSendDelayUnfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SmsSendDelayEntry.Text))
            return;

        if (int.TryParse(SmsSendDelayEntry.Text, out var value))
        {
            // The bounds 5 to 120 seconds are inclusive, and the reset value 30 matches the
            // LoadSettings default.
            if (value < 5 || value > 120)
            {
                await DisplayAlert("提示", "短信发送延迟应在5到120秒之间", "确定");
                SmsSendDelayEntry.Text = "30";
                return;
            }

            await DatabaseHelper.Database.AddOrUpdateSettingAsync("SmsSendDelay", value.ToString(), "短信发送延迟时间（秒）");
        }
        else
        {
            await DisplayAlert("提示", "请输入有效的短信发送延迟数值", "确定");
            SmsSendDelayEntry.Text = "30";
        }
    }

    /// <summary>
    /// 省电模式开关切换事件
    /// </summary>
    private async void OnPowerSavingToggled(object sender, ToggledEventArgs e)
    {
        var isEnabled = e.Value;
        // The flag is stored first, then BatteryService is updated, and the alert comes last, so
        // dismissing the alert has no effect on the setting.
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("PowerSavingMode", isEnabled.ToString(), "省电模式设置");
        // 通知电池服务更新省电模式状态
        BatteryService.IsPowerSavingModeEnabled = isEnabled;
        
        if (isEnabled)
        {
            await DisplayAlert("提示", "已启用省电模式：\n- 降低陀螺仪采样率\n- 延长检测时间", "确定");
        }
        else
        {
            await DisplayAlert("提示", "已关闭省电模式", "确定");
        }
    }
    
    /// <summary>
    /// 低电量自动开启省电模式开关切换事件
    /// </summary>
    private async void OnLowBatteryAutoEnableToggled(object sender, ToggledEventArgs e)
    {
        var isEnabled = e.Value;
        // The flag is stored and BatteryService updated in the same order as the power-saving
        // toggle, without an alert.
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("LowBatteryAutoEnable", isEnabled.ToString(), "低电量自动开启省电模式设置");
        // 通知电池服务更新低电量自动开启状态
        BatteryService.IsLowBatteryAutoEnable = isEnabled;
    }

    /// <summary>
    /// 夜间模式开关切换事件
    /// </summary>
    private async void OnNightModeToggled(object sender, ToggledEventArgs e)
    {
        var isEnabled = e.Value;
        // Only the on/off flag is saved here; the start time, end time and weekdays are stored by
        // their own handlers.
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("NightModeEnabled", isEnabled.ToString(), "夜间模式开关设置");

        if (isEnabled)
        {
            await DisplayAlert("提示", "已启用夜间模式，在设置的时段内将暂停陀螺仪检测和短信功能", "确定");
        }
        else
        {
            await DisplayAlert("提示", "已关闭夜间模式", "确定");
        }
    }

    /// <summary>
    /// 夜间模式开始时间变更事件
    /// </summary>
    private async void OnNightModeStartTimeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property of the picker, so only "Time" changes are
        // saved. TimeSpan.ToString gives text like "22:00:00", which LoadSettings parses back.
        if (e.PropertyName == "Time")
        {
            var startTime = NightModeStartTimePicker.Time.ToString();
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("NightModeStartTime", startTime, "夜间模式开始时间");
        }
    }

    /// <summary>
    /// 夜间模式结束时间变更事件
    /// </summary>
    private async void OnNightModeEndTimeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // This filters on "Time" and saves in the same form as the start-time handler.
        if (e.PropertyName == "Time")
        {
            var endTime = NightModeEndTimePicker.Time.ToString();
            await DatabaseHelper.Database.AddOrUpdateSettingAsync("NightModeEndTime", endTime, "夜间模式结束时间");
        }
    }

    /// <summary>
    /// 星期选择变更事件
    /// </summary>
    private async void OnWeekdayCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // The list is rebuilt from all seven boxes on every change, so the stored string is always
        // in ascending day order. Monday plus Friday gives "1,5", and no boxes checked gives an
        // empty string.
        var weekdays = new List<int>();
        if (MondayCheck.IsChecked) weekdays.Add(1);
        if (TuesdayCheck.IsChecked) weekdays.Add(2);
        if (WednesdayCheck.IsChecked) weekdays.Add(3);
        if (ThursdayCheck.IsChecked) weekdays.Add(4);
        if (FridayCheck.IsChecked) weekdays.Add(5);
        if (SaturdayCheck.IsChecked) weekdays.Add(6);
        if (SundayCheck.IsChecked) weekdays.Add(7);

        var weekdaysStr = string.Join(",", weekdays);
        await DatabaseHelper.Database.AddOrUpdateSettingAsync("NightModeWeekdays", weekdaysStr, "夜间模式适用星期");
    }

    /// <summary>
    /// 测试短信按钮点击事件
    /// </summary>
    private async void OnTestSmsClicked(object sender, EventArgs e)
    {
        // 弹出输入框让用户输入收件人号码
        var phoneNumber = await DisplayPromptAsync("发送测试短信", "请输入测试短信的接收号码：", "发送", "取消",
            placeholder: "请输入手机号码", maxLength: 15, keyboard: Keyboard.Telephone);
        // DisplayPromptAsync returns null when the user cancels, and both null and blank input end
        // here without an alert.
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return;
        }

        // 验证手机号码格式
        if (!IsValidPhoneNumber(phoneNumber))
        {
            await DisplayAlert("提示", "请输入有效的手机号码", "确定");
            return;
        }

        // 发送测试短信
        await SendTestSms(phoneNumber);
    }

    /// <summary>
    /// 验证手机号码格式
    /// </summary>
    private bool IsValidPhoneNumber(string phoneNumber)
    {
        // 简单的手机号码格式验证
        var regex = new System.Text.RegularExpressions.Regex(@"^[+]?[1-9]\d{1,14}$");
        // The pattern allows an optional +, then a digit from 1 to 9, then 1 to 14 more digits,
        // for 2 to 15 digits in all. "+12" passes, and "0123" fails because of its leading zero.
        return regex.IsMatch(phoneNumber);
    }

    /// <summary>
    /// 发送测试短信
    /// </summary>
    private async Task SendTestSms(string phoneNumber)
    {
        try
        {
            // 测试短信内容
            var template = "[测试] 这是一条测试消息，表明Sports Monitoring Reminder应用的紧急短信功能正常工作。";

            // 记录发送开始时间
            var startTime = DateTime.Now;

            // Only one message is sent, so at most one of these counters ends up as 1.
            int successCount = 0;
            int failureCount = 0;

            // 发送单条短信
            try
            {
                // Success here only means SendTextMessage returned without an exception. The sent
                // and delivery PendingIntents are null, so no radio result comes back to this
                // code.
                var smsManager = Android.Telephony.SmsManager.Default;
                smsManager.SendTextMessage(phoneNumber, null, template, null, null);

                // The duration covers the time from startTime through the SendTextMessage call.
                var sendDuration = (long)(DateTime.Now - startTime).TotalMilliseconds;

                var history = new SmsHistory
                {
                    SendTime = startTime,
                    RecipientNumber = phoneNumber,
                    Content = template,
                    Status = true,
                    IsTest = true,
                    SendDuration = sendDuration
                };
                // Status true and IsTest true mark this as a test message the platform accepted.
                await DatabaseHelper.Database.AddSmsHistoryAsync(history);
                successCount++;
            }
            catch (Exception)
            {
                // 记录发送失败的短信历史
                var history = new SmsHistory
                {
                    SendTime = DateTime.Now,
                    RecipientNumber = phoneNumber,
                    Content = "[测试] 发送失败",
                    Status = false,
                    IsTest = true,
                    SendDuration = 0
                };
                // The failure record stores a fixed "send failed" text as its content, with a
                // duration of 0.
                await DatabaseHelper.Database.AddSmsHistoryAsync(history);
                failureCount++;
            }

            // 显示发送结果
            var resultMessage = $"测试短信发送完成\n成功: {successCount} 条\n失败: {failureCount} 条";
            // The result alert is shown whichever branch ran, with counts of 1 and 0 in one order
            // or the other.
            await DisplayAlert("提示", resultMessage, "确定");
        }
        catch (Exception ex)
        {
            // This outer catch receives exceptions from outside the send attempt, such as
            // AddSmsHistoryAsync throwing inside the failure branch or the result alert failing.
            await DisplayAlert("错误", $"测试短信发送失败：{ex.Message}", "确定");
        }
    }
}
