using CommunityToolkit.Maui;
using Plugin.Firebase.Analytics;

namespace MauiRouteApp;

/// <summary>
/// The app's start: the host calls CreateMauiApp once.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Completed once analytics has started; App.LogFirebaseEvent waits for it.
    /// </summary>
    public static readonly TaskCompletionSource<bool> FirebaseReadyTcs = new();

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();
#if ANDROID
        builder.Services.AddSingleton<Interfaces.IImageService, Platforms.Android.ImagesFixes.ImageService>();
#endif
        var mauiApp = builder.Build();

        CrossFirebaseAnalytics.Current.IsAnalyticsCollectionEnabled = true;
        FirebaseReadyTcs.TrySetResult(true);
        return mauiApp;
    }
}
