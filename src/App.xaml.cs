/*
 * Startup class whose constructor sets up the database and theme before any window exists;
 * CreateWindow then puts a new AppShell in the app's window.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace liangleme
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Initialize database
            Data.DatabaseHelper.Initialize();
            
            // Initialize theme service and listen for system theme changes
            Services.ThemeService.ListenToSystemThemeChanges();
            Services.ThemeService.ApplyTheme(Services.ThemeService.GetCurrentTheme());
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // Each call builds a new AppShell as the window's root page.
            return new Window(new AppShell());
        }
    }
}
