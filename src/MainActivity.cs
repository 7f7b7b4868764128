/*
 * Declares the Android launcher activity that hosts the MAUI app and handles the listed
 * configuration changes itself instead of being recreated.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace TuneBitsApp
{
    /// <summary>
    /// SingleTop makes a relaunch reuse the activity already on top rather than stacking a second
    /// one.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation |
                               ConfigChanges.UiMode | ConfigChanges.ScreenLayout |
                               ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : Microsoft.Maui.MauiAppCompatActivity
    {
    }
}
