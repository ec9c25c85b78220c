/*
 * Identifies the phone maker and opens Android settings screens where the user can exempt this app
 * from battery optimization, background limits and auto-start blocking. GetDeviceBrand is the
 * single source of the brand: the display name, the auto-start target and the text guide all
 * switch on its result. Each opener builds an Intent, marks it NewTask because it starts from the
 * application context, and wraps the outcome in a completed Task<bool>. The result is true once
 * StartActivity returns and false if it throws. Nothing is awaited, so these tasks are already
 * complete when returned.
 */
using Android.Content;
using Android.Provider;
using Microsoft.Maui.Devices;
using System;
using System.Threading.Tasks;

namespace liangleme.Services
{
    public class DeviceAdapterService
    {
        /// <summary>
        /// 获取设备品牌
        /// </summary>
        public static DeviceBrand GetDeviceBrand()
        {
            // Lower-cased once so every Contains check below ignores case, and extra words around
            // the brand name still match.
            var manufacturer = DeviceInfo.Manufacturer.ToLower();

            // Checks run in order and the first match wins, so sub-brands fold into one group
            // each: Redmi counts as Xiaomi, Honor as Huawei, Realme as Oppo, and iQOO as Vivo.
            if (manufacturer.Contains("xiaomi") || manufacturer.Contains("redmi"))
            {
                return DeviceBrand.Xiaomi;
            }
            else if (manufacturer.Contains("huawei") || manufacturer.Contains("honor"))
            {
                return DeviceBrand.Huawei;
            }
            else if (manufacturer.Contains("oppo") || manufacturer.Contains("realme"))
            {
                return DeviceBrand.Oppo;
            }
            else if (manufacturer.Contains("vivo") || manufacturer.Contains("iqoo"))
            {
                return DeviceBrand.Vivo;
            }
            else if (manufacturer.Contains("google"))
            {
                return DeviceBrand.Google;
            }
            else if (manufacturer.Contains("samsung"))
            {
                return DeviceBrand.Samsung;
            }

            // Anything unmatched, including an empty manufacturer string, falls back to Other.
            return DeviceBrand.Other;
        }

        /// <summary>
        /// 获取设备品牌名称
        /// </summary>
        public static string GetDeviceBrandName()
        {
            var brand = GetDeviceBrand();
            // Google and Samsung get names here, but GetBrandSpecificGuide has no entry for them,
            // so they receive the generic guide.
            return brand switch
            {
                DeviceBrand.Xiaomi => "小米",
                DeviceBrand.Huawei => "华为",
                DeviceBrand.Oppo => "OPPO",
                DeviceBrand.Vivo => "VIVO",
                DeviceBrand.Google => "谷歌",
                DeviceBrand.Samsung => "三星",
                _ => "其他"
            };
        }

        /// <summary>
        /// 打开电池优化设置
        /// </summary>
        public static Task<bool> OpenBatteryOptimizationSettingsAsync()
        {
            try
            {
                var context = Android.App.Application.Context;
                var intent = new Intent();

                // 打开电池优化设置
                intent.SetAction(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                // This action needs a package URI naming which app to ask about, here this app's
                // own package.
                intent.SetData(Android.Net.Uri.FromParts("package", context.PackageName, null));
                // Needed because the application context is not an Activity, and Android rejects
                // starting an activity from it without NewTask.
                intent.AddFlags(ActivityFlags.NewTask);

                // True only means the screen was launched, not that the user granted the
                // exemption.
                context.StartActivity(intent);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Any failure, such as no activity resolving the intent, is reported as false
                // instead of thrown.
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 打开应用后台权限设置
        /// </summary>
        public static Task<bool> OpenBackgroundPermissionSettingsAsync()
        {
            try
            {
                var context = Android.App.Application.Context;
                var intent = new Intent();

                // 打开应用信息页面
                intent.SetAction(Android.Provider.Settings.ActionApplicationDetailsSettings);
                // Opens this app's own App info page, the same screen used by the auto-start
                // fallbacks.
                intent.SetData(Android.Net.Uri.FromParts("package", context.PackageName, null));
                intent.AddFlags(ActivityFlags.NewTask);

                context.StartActivity(intent);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 打开开机自启动设置
        /// </summary>
        public static Task<bool> OpenAutoStartSettingsAsync()
        {
            try
            {
                var context = Android.App.Application.Context;
                var intent = new Intent();

                // The brand decides which vendor activity is targeted by explicit component name.
                // If that activity is absent on the device, StartActivity throws and the catch
                // below falls back.
                var brand = GetDeviceBrand();

                // 根据不同品牌打开对应设置
                switch (brand)
                {
                    case DeviceBrand.Xiaomi:
                        // 小米手机自启动设置
                        intent.SetComponent(new ComponentName(
                            "com.miui.securitycenter",
                            "com.miui.permcenter.autostart.AutoStartManagementActivity"
                        ));
                        break;
                    case DeviceBrand.Huawei:
                        // 华为手机自启动设置
                        intent.SetComponent(new ComponentName(
                            "com.huawei.systemmanager",
                            "com.huawei.systemmanager.optimize.process.ProtectActivity"
                        ));
                        break;
                    case DeviceBrand.Oppo:
                        // OPPO手机自启动设置
                        intent.SetComponent(new ComponentName(
                            "com.coloros.oppoguardelf",
                            "com.coloros.powermanager.fuelgaue.PowerUsageModelActivity"
                        ));
                        break;
                    case DeviceBrand.Vivo:
                        // VIVO手机自启动设置
                        intent.SetComponent(new ComponentName(
                            "com.vivo.permissionmanager",
                            "com.vivo.permissionmanager.activity.BgStartUpManagerActivity"
                        ));
                        break;
                    case DeviceBrand.Samsung:
                        // 三星手机自启动设置
                        intent.SetComponent(new ComponentName(
                            "com.samsung.android.sm",
                            "com.samsung.android.sm.app.dashboard.SmartManagerDashBoardActivity"
                        ));
                        break;
                    // Google and Other land here and get the standard App info page instead of a
                    // vendor screen.
                    default:
                        // 其他手机打开应用信息页面
                        intent.SetAction(Android.Provider.Settings.ActionApplicationDetailsSettings);
                        intent.SetData(Android.Net.Uri.FromParts("package", context.PackageName, null));
                        break;
                }

                // Added after the switch so the flag applies to both the vendor component and the
                // default intent.
                intent.AddFlags(ActivityFlags.NewTask);

                context.StartActivity(intent);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // 如果特定品牌的设置打开失败，打开通用应用设置
                try
                {
                    // Builds a fresh Intent because the failed one may still carry the vendor
                    // component, which would target the same missing screen again.
                    var context = Android.App.Application.Context;
                    var intent = new Intent();
                    intent.SetAction(Android.Provider.Settings.ActionApplicationDetailsSettings);
                    intent.SetData(Android.Net.Uri.FromParts("package", context.PackageName, null));
                    intent.AddFlags(ActivityFlags.NewTask);
                    context.StartActivity(intent);
                    return Task.FromResult(true);
                }
                catch (Exception ex2)
                {
                    // False only when both the brand-specific screen and the generic App info page
                    // failed to open.
                    return Task.FromResult(false);
                }
            }
        }

        /// <summary>
        /// 获取设备特定的适配指南
        /// </summary>
        public static string GetBrandSpecificGuide()
        {
            // Uses the same brand detection, so Google, Samsung and unknown devices all get the
            // generic instructions.
            var brand = GetDeviceBrand();
            return brand switch
            {
                DeviceBrand.Xiaomi => "小米手机适配指南：\n1. 打开应用信息-电池-省电策略，设置为\"无限制\"\n2. 在最近任务列表中，长按应用图标\"锁定\"应用\n3. 确保已开启\"自启动\"权限",
                DeviceBrand.Huawei => "华为手机适配指南：\n1. 打开应用信息-电池-允许后台活动\n2. 进入电池优化页面，将应用设置为\"不允许\"\n3. 确保已开启\"自启动管理\"权限",
                DeviceBrand.Oppo => "OPPO手机适配指南：\n1. 打开应用信息-耗电管理-后台冻结（关闭）\n2. 将应用添加到\"安全中心-白名单\"\n3. 确保已开启\"允许自启动\"权限",
                DeviceBrand.Vivo => "VIVO手机适配指南：\n1. 打开应用信息-耗电管理-允许后台高耗电\n2. 进入i管家-后台管理，开启\"允许后台运行\"\n3. 确保已开启\"自启动\"权限",
                _ => "通用适配指南：\n1. 进入应用信息页面，确保已开启所有必要权限\n2. 检查电池优化设置，将应用设置为\"不优化\"\n3. 确保已开启\"自启动\"权限"
            };
        }
    }
}
