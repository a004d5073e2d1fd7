using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;

namespace MauiRouteApp.Platforms.Android.Location;

/// <summary>
/// Foreground service that GeolocationTracker starts while it tracks and stops afterwards. It only
/// shows the ongoing notification that keeps location updates allowed; the tracking itself stays
/// in GeolocationTracker. Registered in the manifest by the [Service] attribute.
/// </summary>
[Service(Exported = false, ForegroundServiceType = ForegroundService.TypeLocation)]
public class LocationService : Service
{
    const string ChannelId = "location_tracking";
    const int NotificationId = 1001;

    public override IBinder OnBind(Intent intent) => null;

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            var manager = GetSystemService(NotificationService) as NotificationManager;
            manager?.CreateNotificationChannel(
                new NotificationChannel(ChannelId, "Location tracking", NotificationImportance.Low));
        }

        var notification = new NotificationCompat.Builder(this, ChannelId)
            .SetContentTitle("CylaTro")
            .SetContentText("Sharing your location while on route")
            .SetSmallIcon(Resource.Mipmap.appicon)
            .SetOngoing(true)
            .Build();

        if (OperatingSystem.IsAndroidVersionAtLeast(29))
            StartForeground(NotificationId, notification, ForegroundService.TypeLocation);
        else
            StartForeground(NotificationId, notification);

        // The polling loop lives in the app process; a restarted service would have nothing to show.
        return StartCommandResult.NotSticky;
    }
}
