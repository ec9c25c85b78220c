using liangleme.Data;
using Microsoft.Maui.Controls;

namespace liangleme
{
    public partial class SmsHistoryPage : ContentPage
    {
        public SmsHistoryPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reloads on every appearance; the database already returns the newest message first.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            HistoryListView.ItemsSource = await DatabaseHelper.Database.GetAllSmsHistoryAsync();
        }
    }
}
