/*
 * Requests and inspects the runtime permissions the app depends on: sensors, SMS and, on Android
 * 13 and later, posting notifications. CheckAllPermissionsAsync builds the shared status map. The
 * critical check and the denied list both read that map by fixed key strings, so those keys must
 * match in every method. Opening settings is delegated to DeviceAdapterService's App info page.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace liangleme.Services
{
    public class PermissionService
    {
        /// <summary>
        /// 请求应用所需的权限
        /// </summary>
        /// <returns>是否获取到所有必要的权限</returns>
        public static async Task<bool> RequestInitialPermissionsAsync()
        {
            // Starts true and can only be lowered, so one denial makes the whole result false
            // while the remaining requests still run.
            bool permissionsGranted = true;

            try
            {
                // 请求传感器权限
                var sensorStatus = await Permissions.RequestAsync<Permissions.Sensors>();
                if (sensorStatus != PermissionStatus.Granted)
                {
                    permissionsGranted = false;
                }

                // 请求短信权限
                var smsStatus = await Permissions.RequestAsync<Permissions.Sms>();
                if (smsStatus != PermissionStatus.Granted)
                {
                    permissionsGranted = false;
                }

                // 请求通知权限（Android 13+ 需要）
                if (DeviceInfo.Current.Platform == DevicePlatform.Android && DeviceInfo.Current.Version.Major >= 13)
                {
                    // Requested only on Android 13 and later, where posting notifications is a
                    // runtime permission; older versions skip it without affecting the result.
                    var notificationStatus = await Permissions.RequestAsync<Permissions.PostNotifications>();
                    if (notificationStatus != PermissionStatus.Granted)
                    {
                        permissionsGranted = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // 权限请求失败处理
                permissionsGranted = false;
            }

            // An exception from any request also yields false, even if earlier requests were
            // granted.
            return permissionsGranted;
        }

        /// <summary>
        /// 检查应用所有权限状态
        /// </summary>
        /// <returns>权限状态字典</returns>
        public static async Task<Dictionary<string, bool>> CheckAllPermissionsAsync()
        {
            // Keys are the display strings that CheckCriticalPermissionsAsync and
            // GetDeniedPermissionsAsync look up.
            var permissions = new Dictionary<string, bool>();

            try
            {
                // 检查传感器权限
                var sensorStatus = await Permissions.CheckStatusAsync<Permissions.Sensors>();
                permissions.Add("传感器权限", sensorStatus == PermissionStatus.Granted);

                // 检查短信权限
                var smsStatus = await Permissions.CheckStatusAsync<Permissions.Sms>();
                permissions.Add("短信权限", smsStatus == PermissionStatus.Granted);

                // 检查通知权限（Android 13+）
                if (DeviceInfo.Current.Platform == DevicePlatform.Android && DeviceInfo.Current.Version.Major >= 13)
                {
                    var notificationStatus = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
                    permissions.Add("通知权限", notificationStatus == PermissionStatus.Granted);
                }
                else
                {
                    // Below Android 13 no runtime grant exists for notifications, so they are
                    // reported as granted.
                    permissions.Add("通知权限", true);
                }
            }
            catch (Exception ex)
            {
                // 权限检查失败处理：未能检查的权限按未授权返回，调用方总能取到每个键
                foreach (var key in new[] { "传感器权限", "短信权限", "通知权限" })
                {
                    // TryAdd keeps any status already recorded before the failure and fills only
                    // the missing keys with false.
                    permissions.TryAdd(key, false);
                }
            }

            return permissions;
        }

        /// <summary>
        /// 检查应用关键权限状态
        /// </summary>
        /// <returns>是否所有关键权限都已获取</returns>
        public static async Task<bool> CheckCriticalPermissionsAsync()
        {
            // Both keys are always present, because CheckAllPermissionsAsync adds them both when
            // checking succeeds and in its catch when it fails.
            var permissions = await CheckAllPermissionsAsync();
            
            // 检查关键权限（传感器和短信权限）
            return permissions["传感器权限"] && permissions["短信权限"];
        }

        /// <summary>
        /// 打开应用设置页面
        /// </summary>
        public static async Task OpenAppPermissionSettingsAsync()
        {
            // Android 没有 app-settings: 这一 URI，改为打开本应用的应用信息页面
            await DeviceAdapterService.OpenBackgroundPermissionSettingsAsync();
        }

        /// <summary>
        /// 获取未授权的权限列表
        /// </summary>
        /// <returns>未授权权限列表</returns>
        public static async Task<List<string>> GetDeniedPermissionsAsync()
        {
            var deniedPermissions = new List<string>();
            var permissions = await CheckAllPermissionsAsync();

            foreach (var permission in permissions)
            {
                // Notifications appear here only on Android 13 and later, or when the status check
                // threw.
                if (!permission.Value)
                {
                    deniedPermissions.Add(permission.Key);
                }
            }

            return deniedPermissions;
        }
    }
}
