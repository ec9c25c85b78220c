namespace liangleme
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Display model for one saved backup row; all fields may be null.
        /// </summary>
        private class BackupItem
        {
            public string? BackupName { get; set; }
            public string? BackupDate { get; set; }
            public string? BackupPath { get; set; }
        }
    }
}
