/*
 * Android launcher activity for the MAUI app; the listed configuration changes no longer restart
 * it.
 */
using Android.App;
using Android.Content.Pm;

namespace liangleme;

[Activity(MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
