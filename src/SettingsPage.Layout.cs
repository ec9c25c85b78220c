/*
 * Builds the whole settings page in code: InitializeComponent creates each control, keeps in
 * fields the ones the page's handlers touch, subscribes them to those handlers, and stacks framed
 * sections inside a ScrollView. Small static factories give titles, descriptions, hints, field
 * labels and numeric entries a shared look. Text entries report on Unfocused, pickers on
 * SelectedIndexChanged, switches on Toggled. Picker item order fixes the indexes handlers receive,
 * for example 0 means follow-system theme.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace liangleme;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them, so nothing may read them
    /// before it runs.
    /// </summary>
    private Picker ThemePicker;
    private Entry UserNameEntry;
    private Picker SensitivityPicker;
    private Entry ThresholdEntry;
    private Entry DetectionIntervalEntry;
    private Picker DetectionIntervalUnitPicker;
    private Entry ReminderIntervalEntry;
    private Picker ReminderIntervalUnitPicker;
    private Entry MaxRemindersEntry;
    private Switch NightModeSwitch;
    /// <summary>
    /// Both time pickers subscribe to PropertyChanged, which fires for any property of the picker,
    /// not only Time.
    /// </summary>
    private TimePicker NightModeStartTimePicker;
    private TimePicker NightModeEndTimePicker;
    /// <summary>
    /// All seven weekday boxes share one CheckedChanged handler, attached in CreateWeekdayItem.
    /// </summary>
    private CheckBox MondayCheck;
    private CheckBox TuesdayCheck;
    private CheckBox WednesdayCheck;
    private CheckBox ThursdayCheck;
    private CheckBox FridayCheck;
    private CheckBox SaturdayCheck;
    private CheckBox SundayCheck;
    private Picker ReminderModePicker;
    private Editor SmsTemplateEditor;
    private Entry SmsSendDelayEntry;
    private Button TestSmsBtn;
    private Switch PowerSavingSwitch;
    private Switch LowBatteryAutoEnableSwitch;
    private Label DeviceBrandLabel;
    private Label AdaptationGuideLabel;
    private Button OpenBatterySettingsBtn;
    private Button OpenAutoStartSettingsBtn;
    private Button OpenAppSettingsBtn;
    private Button BackupBtn;
    /// <summary>
    /// Single selection drives OnBackupSelected; the restore and delete buttons below start
    /// disabled.
    /// </summary>
    private CollectionView BackupList;
    private Button RestoreBtn;
    private Button DeleteBackupBtn;

    // 构建设置页面布局
    private void InitializeComponent()
    {
        Title = "设置";

        var root = new VerticalStackLayout
        {
            Spacing = 20,
            Padding = 20
        };

        root.Children.Add(new Label
        {
            Text = "应用设置",
            FontSize = 24,
            FontAttributes = FontAttributes.Bold
        });

        // 主题设置
        ThemePicker = new Picker
        {
            Title = "选择主题",
            HorizontalOptions = LayoutOptions.Start
        };
        ThemePicker.SelectedIndexChanged += OnThemeChanged;
        ThemePicker.Items.Add("跟随系统");
        ThemePicker.Items.Add("浅色模式");
        ThemePicker.Items.Add("深色模式");

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("主题设置"),
                CreateSectionDescription("选择应用显示主题"),
                ThemePicker
            }
        }));

        // 个人信息设置
        UserNameEntry = new Entry
        {
            Placeholder = "请输入您的姓名",
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Start
        };
        UserNameEntry.Unfocused += OnUserNameChanged;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("个人信息设置"),
                CreateSectionDescription("设置您的姓名,方便收件人知道你是谁"),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = "姓名：",
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Start
                        },
                        UserNameEntry
                    }
                }
            }
        }));

        // 传感器设置
        SensitivityPicker = new Picker
        {
            Title = "选择敏感度",
            HorizontalOptions = LayoutOptions.Start
        };
        SensitivityPicker.SelectedIndexChanged += OnSensitivityChanged;
        SensitivityPicker.Items.Add("高");
        SensitivityPicker.Items.Add("中");
        SensitivityPicker.Items.Add("低");

        ThresholdEntry = CreateNumericEntry("0.1");
        ThresholdEntry.Unfocused += OnThresholdUnfocused;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("传感器设置"),
                CreateSectionDescription("调整传感器检测参数"),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = "敏感度：",
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Start
                        },
                        SensitivityPicker
                    }
                },
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = "波动范围阈值：",
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center
                        },
                        ThresholdEntry,
                        CreateFieldLabel("rad/s")
                    }
                }
            }
        }));

        // 检测设置
        DetectionIntervalEntry = CreateNumericEntry("60");
        DetectionIntervalEntry.Unfocused += OnDetectionIntervalUnfocused;

        DetectionIntervalUnitPicker = new Picker
        {
            Title = "单位",
            HorizontalOptions = LayoutOptions.Start
        };
        DetectionIntervalUnitPicker.SelectedIndexChanged += OnDetectionIntervalUnitChanged;
        DetectionIntervalUnitPicker.Items.Add("秒");
        DetectionIntervalUnitPicker.Items.Add("分钟");
        DetectionIntervalUnitPicker.Items.Add("小时");
        DetectionIntervalUnitPicker.Items.Add("天");

        ReminderIntervalEntry = CreateNumericEntry("30");
        ReminderIntervalEntry.Unfocused += OnReminderIntervalUnfocused;

        ReminderIntervalUnitPicker = new Picker
        {
            Title = "单位",
            HorizontalOptions = LayoutOptions.Start
        };
        ReminderIntervalUnitPicker.SelectedIndexChanged += OnReminderIntervalUnitChanged;
        ReminderIntervalUnitPicker.Items.Add("秒");
        ReminderIntervalUnitPicker.Items.Add("分钟");
        ReminderIntervalUnitPicker.Items.Add("小时");

        MaxRemindersEntry = CreateNumericEntry("3");
        MaxRemindersEntry.Unfocused += OnMaxRemindersUnfocused;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("检测设置"),
                CreateSectionDescription("调整静置检测和提醒参数"),
                CreateFieldLabel("静置时间（无活动后首次提醒）："),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        DetectionIntervalEntry,
                        DetectionIntervalUnitPicker
                    }
                },
                CreateHintLabel("（无活动超过此时间后发送首次提醒）", new Thickness(0, 0, 0, 5)),
                CreateFieldLabel("提醒间隔："),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        ReminderIntervalEntry,
                        ReminderIntervalUnitPicker
                    }
                },
                CreateHintLabel("（多次提醒之间的时间间隔）", new Thickness(0, 0, 0, 5)),
                CreateFieldLabel("最大通知提醒次数："),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        MaxRemindersEntry,
                        CreateFieldLabel("次")
                    }
                },
                CreateHintLabel("（达到此次数后发送强提醒，触发短信通知）", new Thickness(0, 0, 0, 5))
            }
        }));

        // 夜间模式设置
        NightModeSwitch = new Switch
        {
            VerticalOptions = LayoutOptions.Center
        };
        NightModeSwitch.Toggled += OnNightModeToggled;

        NightModeStartTimePicker = new TimePicker();
        NightModeStartTimePicker.PropertyChanged += OnNightModeStartTimeChanged;

        NightModeEndTimePicker = new TimePicker();
        NightModeEndTimePicker.PropertyChanged += OnNightModeEndTimeChanged;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("夜间模式设置"),
                CreateSectionDescription("设置夜间时段，在此期间陀螺仪检测和短信功能将暂停"),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        CreateFieldLabel("启用夜间模式："),
                        NightModeSwitch
                    }
                },
                CreateFieldLabel("开始时间："),
                NightModeStartTimePicker,
                CreateFieldLabel("结束时间："),
                NightModeEndTimePicker,
                CreateHintLabel("说明：夜间模式期间，陀螺仪检测和短信功能将暂停，以避免不必要的干扰。", new Thickness(0, 5, 0, 0))
            }
        }));

        // 适用星期设置
        MondayCheck = new CheckBox();
        TuesdayCheck = new CheckBox();
        WednesdayCheck = new CheckBox();
        ThursdayCheck = new CheckBox();
        FridayCheck = new CheckBox();
        SaturdayCheck = new CheckBox();
        SundayCheck = new CheckBox();

        var weekdayLayout = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            HorizontalOptions = LayoutOptions.Start
        };
        weekdayLayout.Children.Add(CreateWeekdayItem(MondayCheck, "周一"));
        weekdayLayout.Children.Add(CreateWeekdayItem(TuesdayCheck, "周二"));
        weekdayLayout.Children.Add(CreateWeekdayItem(WednesdayCheck, "周三"));
        weekdayLayout.Children.Add(CreateWeekdayItem(ThursdayCheck, "周四"));
        weekdayLayout.Children.Add(CreateWeekdayItem(FridayCheck, "周五"));
        weekdayLayout.Children.Add(CreateWeekdayItem(SaturdayCheck, "周六"));
        weekdayLayout.Children.Add(CreateWeekdayItem(SundayCheck, "周日"));

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("适用星期设置"),
                CreateSectionDescription("设置应用在哪些星期几运行，未选中的星期将不执行检测和提醒"),
                CreateFieldLabel("选择星期："),
                weekdayLayout
            }
        }));

        // 提醒设置
        ReminderModePicker = new Picker
        {
            Title = "选择提醒方式",
            HorizontalOptions = LayoutOptions.Start
        };
        ReminderModePicker.SelectedIndexChanged += OnReminderModeChanged;
        ReminderModePicker.Items.Add("震动+铃声");
        ReminderModePicker.Items.Add("仅震动");
        ReminderModePicker.Items.Add("仅铃声");
        ReminderModePicker.Items.Add("静音");

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("提醒设置"),
                CreateSectionDescription("调整提醒方式和通知强度"),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        CreateFieldLabel("提醒方式："),
                        ReminderModePicker
                    }
                }
            }
        }));

        // 短信设置
        SmsTemplateEditor = new Editor
        {
            Placeholder = "输入短信模板，支持变量：{ContactName}, {InactivityDuration}, {CurrentTime}",
            HeightRequest = 100
        };
        SmsTemplateEditor.TextChanged += OnSmsTemplateChanged;

        SmsSendDelayEntry = CreateNumericEntry("30");
        SmsSendDelayEntry.Unfocused += OnSmsSendDelayUnfocused;

        TestSmsBtn = new Button
        {
            Text = "发送测试短信",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#2196F3"),
            TextColor = Colors.White
        };
        TestSmsBtn.Clicked += OnTestSmsClicked;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("短信设置"),
                CreateSectionDescription("调整短信模板和发送参数"),
                new Label { Text = "短信模板：" },
                SmsTemplateEditor,
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        CreateFieldLabel("发送延迟："),
                        SmsSendDelayEntry,
                        CreateFieldLabel("秒")
                    }
                },
                TestSmsBtn
            }
        }));

        // 功耗控制
        PowerSavingSwitch = new Switch
        {
            VerticalOptions = LayoutOptions.Center
        };
        PowerSavingSwitch.Toggled += OnPowerSavingToggled;

        LowBatteryAutoEnableSwitch = new Switch
        {
            VerticalOptions = LayoutOptions.Center
        };
        LowBatteryAutoEnableSwitch.Toggled += OnLowBatteryAutoEnableToggled;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("功耗控制"),
                CreateSectionDescription("调整应用功耗设置"),
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        CreateFieldLabel("启用省电模式："),
                        PowerSavingSwitch
                    }
                },
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        CreateFieldLabel("低电量自动开启："),
                        LowBatteryAutoEnableSwitch
                    }
                },
                CreateHintLabel("说明：当电量低于10%时，将自动开启省电模式以延长电池寿命", new Thickness(0, 5, 0, 0))
            }
        }));

        // 后台运行设置
        DeviceBrandLabel = new Label
        {
            Text = "设备品牌：",
            FontSize = 14
        };

        AdaptationGuideLabel = new Label
        {
            Text = "适配指南：",
            FontSize = 14,
            TextColor = Colors.Gray
        };

        OpenBatterySettingsBtn = new Button
        {
            Text = "打开电池优化设置",
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        OpenBatterySettingsBtn.Clicked += OnOpenBatterySettingsClicked;

        OpenAutoStartSettingsBtn = new Button
        {
            Text = "打开自启动设置",
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        OpenAutoStartSettingsBtn.Clicked += OnOpenAutoStartSettingsClicked;

        OpenAppSettingsBtn = new Button
        {
            Text = "打开应用信息设置",
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        OpenAppSettingsBtn.Clicked += OnOpenAppSettingsClicked;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("后台运行设置"),
                DeviceBrandLabel,
                AdaptationGuideLabel,
                OpenBatterySettingsBtn,
                OpenAutoStartSettingsBtn,
                OpenAppSettingsBtn
            }
        }));

        // 数据备份与恢复
        BackupBtn = new Button
        {
            Text = "立即备份",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#4CAF50"),
            TextColor = Colors.White
        };
        BackupBtn.Clicked += OnBackupClicked;

        BackupList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(new BackupItemTemplate().LoadDataTemplate)
        };
        BackupList.SelectionChanged += OnBackupSelected;

        RestoreBtn = new Button
        {
            Text = "恢复选中备份",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#2196F3"),
            TextColor = Colors.White,
            IsEnabled = false
        };
        RestoreBtn.Clicked += OnRestoreClicked;

        DeleteBackupBtn = new Button
        {
            Text = "删除选中备份",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#F44336"),
            TextColor = Colors.White,
            IsEnabled = false
        };
        DeleteBackupBtn.Clicked += OnDeleteBackupClicked;

        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("数据备份与恢复"),
                CreateSectionDescription("备份应用数据以防止重要信息丢失"),
                BackupBtn,
                new Label
                {
                    Text = "可用备份",
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(0, 10, 0, 5)
                },
                BackupList,
                RestoreBtn,
                DeleteBackupBtn
            }
        }));

        // 关于应用
        root.Children.Add(CreateSectionFrame(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                CreateSectionTitle("关于应用"),
                new Label { Text = "应用名称：Sports Monitoring Reminder", FontSize = 14 },
                new Label { Text = "版本：1.0.0", FontSize = 14 },
                new Label { Text = "开发者：sampledev 吾爱破解", FontSize = 14 },
                CreateSectionDescription("通过陀螺仪监控用户活动，异常时发送紧急通知和短信给指定用户")
            }
        }));

        // 应用风险提示
        var warningColor = Color.FromArgb("#E65100");
        var riskTextColor = Color.FromArgb("#6D4C41");

        var riskList = new StackLayout
        {
            Spacing = 5,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                CreateRiskHeading("⚠\uFE0F 误报风险", warningColor, new Thickness(0)),
                CreateRiskItem("- 陀螺仪检测可能受到环境干扰（如颠簸、振动等）导致误判", riskTextColor),
                CreateRiskItem("- 不同设备的陀螺仪精度和灵敏度存在差异，可能影响检测准确性", riskTextColor),
                CreateRiskHeading("⚠\uFE0F 电池消耗", warningColor, new Thickness(0, 5, 0, 0)),
                CreateRiskItem("- 持续的陀螺仪监控会增加设备电池消耗", riskTextColor),
                CreateRiskItem("- 建议根据实际需要调整检测频率和敏感度", riskTextColor),
                CreateRiskHeading("⚠\uFE0F 隐私安全", warningColor, new Thickness(0, 5, 0, 0)),
                CreateRiskItem("- 本应用不会收集和上传任何用户数据，所有数据仅存储在本地", riskTextColor),
                CreateRiskItem("- 请妥善保管您的紧急联系人信息，避免信息泄露", riskTextColor),
                CreateRiskHeading("⚠\uFE0F 短信费用", warningColor, new Thickness(0, 5, 0, 0)),
                CreateRiskItem("- 发送紧急短信可能产生短信费用，具体费用请咨询您的移动运营商", riskTextColor),
                CreateRiskItem("- 建议定期检查短信发送记录，避免不必要的费用", riskTextColor),
                CreateRiskHeading("⚠\uFE0F 责任声明", warningColor, new Thickness(0, 5, 0, 0)),
                CreateRiskItem("- 本应用仅作为辅助工具，不承担因误报或漏报导致的任何责任", riskTextColor),
                CreateRiskItem("- 请保持设备电量充足，避免因电量耗尽导致应用无法正常工作", riskTextColor)
            }
        };

        root.Children.Add(new Frame
        {
            BorderColor = Color.FromArgb("#FF9800"),
            CornerRadius = 8,
            Padding = 15,
            BackgroundColor = Color.FromArgb("#FFF8E1"),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = "应用风险提示",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = warningColor
                    },
                    new Label
                    {
                        Text = "使用本应用前请仔细阅读以下风险提示",
                        FontSize = 14,
                        TextColor = warningColor
                    },
                    riskList
                }
            }
        });

        Content = new ScrollView
        {
            Content = root
        };
    }

    // 创建设置分组框
    private static Frame CreateSectionFrame(View content)
    {
        // Every settings section is wrapped in this light-gray frame; the risk notice builds its
        // own orange frame instead.
        return new Frame
        {
            BorderColor = Colors.LightGray,
            CornerRadius = 8,
            Padding = 15,
            Content = content
        };
    }

    // 分组标题
    private static Label CreateSectionTitle(string text)
    {
        return new Label
        {
            Text = text,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
    }

    // 分组说明
    private static Label CreateSectionDescription(string text)
    {
        return new Label
        {
            Text = text,
            FontSize = 14,
            TextColor = Colors.Gray
        };
    }

    // 小字提示
    private static Label CreateHintLabel(string text, Thickness margin)
    {
        return new Label
        {
            Text = text,
            FontSize = 12,
            TextColor = Colors.Gray,
            Margin = margin
        };
    }

    // 字段标签
    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            VerticalOptions = LayoutOptions.Center
        };
    }

    // 数字输入框
    private static Entry CreateNumericEntry(string placeholder)
    {
        // The placeholder shows a sample value, such as 60 for the detection interval. The numeric
        // keyboard only changes the soft keyboard, so typed text can still be non-numeric.
        return new Entry
        {
            Placeholder = placeholder,
            Keyboard = Keyboard.Numeric,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Start
        };
    }

    // 星期复选项
    private StackLayout CreateWeekdayItem(CheckBox check, string text)
    {
        // Subscribing here gives each box one handler; calling this twice with the same box would
        // raise the handler twice per change.
        check.CheckedChanged += OnWeekdayCheckedChanged;

        return new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 2,
            HorizontalOptions = LayoutOptions.Start,
            Margin = 5,
            Children =
            {
                check,
                CreateFieldLabel(text)
            }
        };
    }

    // 风险提示标题
    private static Label CreateRiskHeading(string text, Color color, Thickness margin)
    {
        return new Label
        {
            Text = text,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = color,
            Margin = margin
        };
    }

    // 风险提示条目
    private static Label CreateRiskItem(string text, Color color)
    {
        return new Label
        {
            Text = text,
            FontSize = 13,
            TextColor = color
        };
    }
}
