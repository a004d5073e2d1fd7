/*
 * Launcher activity that shows the MAUI app full screen with no title bar or action bar, and
 * handles the listed configuration changes itself instead of being recreated.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Microsoft.Maui.Controls;

namespace MauiRouteApp.Platforms.Android;

[Activity(Label = "CylaTro", Icon = "@mipmap/appicon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
public class MainActivity : Microsoft.Maui.MauiAppCompatActivity
{
    protected override void OnCreate(Bundle savedInstanceState)
    {
        // The title feature has to be requested before base.OnCreate installs the content view.
        Window.RequestFeature(WindowFeatures.NoTitle);
        base.OnCreate(savedInstanceState);
        Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
        ActionBar?.Hide();
    }
}
