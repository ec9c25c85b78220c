/*
 * Lists database backup files on the settings page and lets the user create, restore or delete
 * them. Selecting a list entry stores its path in _selectedBackupPath, which the restore and
 * delete handlers read. Each action disables its own button while it runs, asks for confirmation
 * before overwriting or deleting, and on success reloads the list through LoadBackupList.
 * Exceptions are caught and shown as alerts rather than passed on.
 */
using liangleme.Data;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace liangleme
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// 备份项数据模型
        /// </summary>
        public class BackupItem
        {
            /// <summary>
            /// 备份名称
            /// </summary>
            public string BackupName { get; set; }
            /// <summary>
            /// 备份日期
            /// </summary>
            public string BackupDate { get; set; }
            /// <summary>
            /// 备份路径
            /// </summary>
            public string BackupPath { get; set; }
        }

        /// <summary>
        /// 加载备份列表
        /// </summary>
        private void LoadBackupList()
        {
            try
            {
                // Each returned entry is used as a full file path, from which the display name and
                // the creation time are read.
                var backupFiles = DatabaseHelper.Database.GetBackupFiles();
                var backupItems = new List<BackupItem>();

                foreach (var file in backupFiles)
                {
                    var fileName = Path.GetFileName(file);
                    var fileInfo = new FileInfo(file);
                    // Local creation time, formatted as year-month-day with a 24-hour clock down
                    // to seconds, so entries share one fixed-width text form.
                    var backupDate = fileInfo.CreationTime.ToString("yyyy-MM-dd HH:mm:ss");

                    backupItems.Add(new BackupItem
                    {
                        BackupName = fileName,
                        BackupDate = backupDate,
                        BackupPath = file
                    });
                }

                // Assigning a fresh list replaces the whole source, so added and deleted backups
                // both show up without editing the list in place.
                BackupList.ItemsSource = backupItems;
            }
            catch (Exception)
            {
                // On any failure the previous ItemsSource stays as it was; only the alert changes
                // what the user sees.
                DisplayAlert("错误", "加载备份列表失败", "确定");
            }
        }

        /// <summary>
        /// 备份按钮点击事件
        /// </summary>
        private async void OnBackupClicked(object sender, EventArgs e)
        {
            try
            {
                // Disabled before the first await so repeated taps cannot start a second backup
                // while one runs; the finally block turns it back on whether the backup succeeds
                // or fails.
                BackupBtn.IsEnabled = false;
                await DisplayAlert("提示", "开始备份数据，请稍候...", "确定");
                await DatabaseHelper.Database.BackupDatabaseAsync();
                await DisplayAlert("成功", "数据备份完成", "确定");
                // Reloaded only after success, so the new backup file appears in the list.
                LoadBackupList();
            }
            catch (Exception)
            {
                await DisplayAlert("错误", "备份数据失败", "确定");
            }
            finally
            {
                BackupBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// 备份列表选择事件
        /// </summary>
        private void OnBackupSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected item counts, and anything that is not a BackupItem becomes
            // null and is handled as no selection.
            var selectedItem = e.CurrentSelection.FirstOrDefault() as BackupItem;
            if (selectedItem != null)
            {
                // The path kept here is the only link between the list selection and the restore
                // and delete handlers.
                _selectedBackupPath = selectedItem.BackupPath;
                RestoreBtn.IsEnabled = true;
                DeleteBackupBtn.IsEnabled = true;
            }
            else
            {
                _selectedBackupPath = null;
                RestoreBtn.IsEnabled = false;
                DeleteBackupBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// 恢复按钮点击事件
        /// </summary>
        private async void OnRestoreClicked(object sender, EventArgs e)
        {
            try
            {
                // The handler checks the stored path itself instead of depending on the button
                // having been disabled.
                if (string.IsNullOrEmpty(_selectedBackupPath))
                {
                    await DisplayAlert("提示", "请先选择要恢复的备份", "确定");
                    return;
                }

                RestoreBtn.IsEnabled = false;
                // True means the user chose "是"; any other answer skips the restore, and the
                // finally block still turns the button back on.
                var result = await DisplayAlert("确认", "恢复数据会覆盖当前所有数据，是否继续？", "是", "否");
                if (result)
                {
                    await DisplayAlert("提示", "开始恢复数据，请稍候...", "确定");
                    await DatabaseHelper.Database.RestoreDatabaseAsync(_selectedBackupPath);
                    await DisplayAlert("成功", "数据恢复完成", "确定");
                    LoadBackupList();
                }
            }
            catch (Exception)
            {
                await DisplayAlert("错误", "恢复数据失败", "确定");
            }
            finally
            {
                RestoreBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// 删除备份按钮点击事件
        /// </summary>
        private async void OnDeleteBackupClicked(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_selectedBackupPath))
                {
                    await DisplayAlert("提示", "请先选择要删除的备份", "确定");
                    return;
                }

                DeleteBackupBtn.IsEnabled = false;
                var result = await DisplayAlert("确认", "确定要删除选中的备份吗？", "是", "否");
                if (result)
                {
                    // The file is deleted synchronously, so any error from it goes straight to the
                    // catch block below.
                    DatabaseHelper.Database.DeleteBackupFile(_selectedBackupPath);
                    await DisplayAlert("成功", "备份删除完成", "确定");
                    LoadBackupList();
                    // 清除选中状态
                    BackupList.SelectedItem = null;
                }
            }
            catch (Exception)
            {
                await DisplayAlert("错误", "删除备份失败", "确定");
            }
            finally
            {
                DeleteBackupBtn.IsEnabled = true;
            }
        }
    }
}
