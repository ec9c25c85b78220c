/*
 * Decides whether the current local time falls inside a user-set quiet window on chosen weekdays.
 * It reads the switch, start, end and weekday list from the settings database on every call.
 * Detection pausing and SMS pausing both return that single check, so they always agree.
 */
using liangleme.Data;
using static liangleme.Data.DatabaseHelper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace liangleme.Services
{
    public class NightModeService
    {
        /// <summary>
        /// 检查当前时间是否在智能夜间模式时间段内
        /// </summary>
        /// <returns>true: 在夜间模式时间段内, false: 不在夜间模式时间段内</returns>
        public static async Task<bool> IsInNightModePeriodAsync()
        {
            // 从数据库中读取夜间模式设置
            bool nightModeEnabled = bool.Parse(await Database.GetSettingAsync("NightModeEnabled", "false"));
            // bool.Parse accepts only true or false, ignoring case, so any other stored value
            // throws to the caller instead of returning false.
            if (!nightModeEnabled)
            {
                return false;
            }

            DateTime now = DateTime.Now;
            TimeSpan currentTime = now.TimeOfDay;
            
            // 从数据库中读取开始时间和结束时间
            string startTimeStr = await Database.GetSettingAsync("NightModeStartTime", "22:00:00");
            string endTimeStr = await Database.GetSettingAsync("NightModeEndTime", "07:00:00");
            
            // An unparsable start or end time disables the window instead of throwing.
            if (!TimeSpan.TryParse(startTimeStr, out var startTime) || !TimeSpan.TryParse(endTimeStr, out var endTime))
            {
                return false;
            }

            // 检查时间段，处理跨夜的情况
            if (startTime > endTime)
            {
                // Overnight window: with 22:00 to 07:00, 23:30 and 06:00 are inside while 12:00 is
                // outside, and both boundaries count as inside.
                if (currentTime < startTime && currentTime > endTime)
                {
                    return false;
                }
            }
            else
            {
                // Same-day window, e.g. 13:00 to 15:00, is inside only between the two times,
                // endpoints included.
                if (currentTime < startTime || currentTime > endTime)
                {
                    return false;
                }
            }

            // 从数据库中读取启用的日期
            string weekdaysStr = await Database.GetSettingAsync("NightModeWeekdays", "1,2,3,4,5");
            // 空字符串表示未选择任何日期
            var weekdays = new List<int>(Array.ConvertAll(weekdaysStr.Split(',', StringSplitOptions.RemoveEmptyEntries), int.Parse));
            
            // 检查当前日期是否在启用的日期列表中（1=周一，7=周日）
            int currentDayOfWeek = (int)now.DayOfWeek;
            // DayOfWeek gives Sunday as 0, so it is remapped to 7 to match the stored list, where
            // 1 is Monday and 7 is Sunday. The check uses the date at the moment of the call, so
            // Saturday 01:00 inside a window that began Friday night needs Saturday in the list.
            if (currentDayOfWeek == 0) // 周日为0，调整为7
            {
                currentDayOfWeek = 7;
            }

            // An empty stored list makes this false every day, and a non-numeric entry makes
            // int.Parse above throw.
            return weekdays.Contains(currentDayOfWeek);
        }

        /// <summary>
        /// 检查是否应该暂停检测
        /// </summary>
        /// <returns>true: 应该暂停, false: 不应该暂停</returns>
        public static async Task<bool> ShouldPauseDetectionAsync()
        {
            return await IsInNightModePeriodAsync();
        }

        /// <summary>
        /// 检查是否应该暂停发送短信
        /// </summary>
        /// <returns>true: 应该暂停, false: 不应该暂停</returns>
        public static async Task<bool> ShouldPauseSmsAsync()
        {
            return await IsInNightModePeriodAsync();
        }
    }
}
