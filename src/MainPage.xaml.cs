/*
 * Loads the XAML, then makes Android resize the window when the soft keyboard opens and keeps iOS
 * content within the safe area.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;

namespace MauiRouteApp;
public partial class MainPage : ContentPage
{
	public MainPage()
    {
		InitializeComponent();
		// Set on the application, so it holds beyond this page.
		Microsoft.Maui.Controls.Application.Current.On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        On<iOS>().SetUseSafeArea(true);
    }
}
