/*
 * Shell page whose layout comes from its XAML, which InitializeComponent loads.
 */
using Microsoft.Maui.Controls;

namespace liangleme
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
