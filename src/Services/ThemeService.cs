/*
 * Saves the chosen theme in Preferences and maps it onto MAUI's UserAppTheme. System maps to
 * Unspecified, so no theme is forced and the app follows the device. GetCurrentTheme reads the
 * saved choice back, and the system-change listener reapplies only while that choice is System.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;

namespace liangleme.Services
{
    public class ThemeService
    {
        private const string THEME_SETTING_KEY = "AppTheme";

        /// <summary>
        /// 获取当前应用主题
        /// </summary>
        /// <returns>当前主题模式</returns>
        public static ThemeMode GetCurrentTheme()
        {
            // Stored as the enum name; a missing key takes the System default, and an unrecognized
            // string fails TryParse and also falls back to System.
            var savedTheme = Preferences.Get(THEME_SETTING_KEY, ThemeMode.System.ToString());
            if (Enum.TryParse<ThemeMode>(savedTheme, out var themeMode))
            {
                return themeMode;
            }
            return ThemeMode.System;
        }

        /// <summary>
        /// 将枚举 ThemeMode 应用到程序
        /// </summary>
        public static void ApplyTheme(ThemeMode themeMode)
        {
            // 保存用户选择
            Preferences.Set(THEME_SETTING_KEY, themeMode.ToString());

            // 应用 MAUI 标准主题
            if (Application.Current != null)
            {
                // 跟随系统时不固定主题（Unspecified），应用随设备主题变化
                Application.Current.UserAppTheme = themeMode switch
                {
                    ThemeMode.Light => AppTheme.Light,
                    ThemeMode.Dark => AppTheme.Dark,
                    ThemeMode.System => AppTheme.Unspecified,
                    _ => AppTheme.Unspecified
                };
            }
        }

        /// <summary>
        /// 监听系统主题变化并自动应用
        /// </summary>
        public static void ListenToSystemThemeChanges()
        {
            // 订阅 MAUI 系统主题变更事件
            if (Application.Current != null)
            {
                // Each call subscribes another handler, so this is meant to be called once. The
                // handler re-saves System and sets Unspecified, leaving MAUI to follow the new
                // system theme.
                Application.Current.RequestedThemeChanged += (sender, e) =>
                {
                    // 只有在跟随系统模式下才应用系统主题变化
                    if (GetCurrentTheme() == ThemeMode.System)
                    {
                        // ApplyTheme also rewrites the preference, but with the same System value.
                        ApplyTheme(ThemeMode.System);
                    }
                };
            }
        }
    }
}
