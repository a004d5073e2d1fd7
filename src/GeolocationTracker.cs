using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace MauiRouteApp
{

    /// <summary>
    /// Wraps MAUI geolocation and an Android foreground service to report device positions.
    /// </summary>
    public class GeolocationTracker
    {
        private IGeolocation _geolocation => Microsoft.Maui.Devices.Sensors.Geolocation.Default;
        private Location _lastLocation;
        private DateTimeOffset _lastLocationUpdateTimestamp = DateTimeOffset.Now;
        private CancellationTokenSource cts;

        public event Action<GeolocationLocationChangedEventArgs> LocationUpdated;

        public GeolocationTracker()
        {
            new GeolocationRequest(GeolocationAccuracy.Best);
        }

        /// <summary>
        /// One-shot read; every failure is logged and returned as null.
        /// </summary>
        public async Task<Location> GetLocationAsync()
        {
            try
            {
                var location = await _geolocation.GetLocationAsync();
                if (location != null)
                {
                    Console.WriteLine($"Latitude: {location.Latitude}, Longitude: {location.Longitude}, Altitude: {location.Altitude}");
                }
                return location;
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Handle not supported on device exception
                Console.WriteLine(fnsEx);
                return null;
            }
            catch (FeatureNotEnabledException fneEx)
            {
                // Handle not enabled on device exception
                Console.WriteLine(fneEx);
                return null;
            }
            catch (PermissionException pEx)
            {
                // Handle permission exception
                Console.WriteLine(pEx);
                return null;
            }
            catch (Exception ex)
            {
                // Unable to get location
                Console.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Foreground listening and the service start only if not already listening, but each call
        /// creates a new token source and polling loop.
        /// </summary>
        public async Task StartListeningAsync()
        {
           cts = new CancellationTokenSource();
           var foreground = new GeolocationListeningRequest()
            {
                DesiredAccuracy = GeolocationAccuracy.Best,
                MinimumTime = TimeSpan.FromSeconds(10)
            };
            if (!_geolocation.IsListeningForeground)
            {
                await _geolocation.StartListeningForegroundAsync(foreground);
                // Subscribed after listening starts; the handler only records the last location
                // and does not raise LocationUpdated.
                _geolocation.LocationChanged += Geolocation_LocationChanged;

#if ANDROID
                var foregroundServiceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(Platforms.Android.Location.LocationService));
                Android.App.Application.Context.StartForegroundService(foregroundServiceIntent);
#endif
            }
            var locationRequest = new GeolocationRequest()
            {
                RequestFullAccuracy = true,
                DesiredAccuracy = GeolocationAccuracy.Best,
                Timeout = TimeSpan.FromSeconds(10)
            };

             // Not awaited; the loop polls about every 15 seconds until the token is cancelled,
             // and raises LocationUpdated on a background thread.
             Task.Factory.StartNew( async () =>
            {

                while (!cts.Token.IsCancellationRequested)
                {
                    Location location = null;
                    try
                    {
                        location = await _geolocation.GetLocationAsync(locationRequest);
                    }
                    catch (Exception ex)
                    {
                        // A failed read, e.g. GPS off, is logged and the polling goes on.
                        Console.WriteLine(ex);
                    }
                    if (location != null)
                    {
                        LocationUpdated?.Invoke(new GeolocationLocationChangedEventArgs(location));
                    }

                    await Task.Delay(15000);
                }

            }, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void Geolocation_LocationChanged(object sender, GeolocationLocationChangedEventArgs e)
        {
            var location = e.Location;
            if (location != null)
            {
                _lastLocation = location;
            }
        }

        /// <summary>
        /// Completes with true on the first polled location, then stops listening; it never
        /// completes if no location arrives.
        /// </summary>
        public async Task<bool> Update()
        {
            var tcs = new TaskCompletionSource<bool>();
            // Subscribed before listening starts so the first reading is not missed.
            LocationUpdated += LocationChanged;

            await StartListeningAsync();

            void LocationChanged(GeolocationLocationChangedEventArgs args)
            {

                // Unsubscribing first keeps a second event from calling SetResult again, which
                // would throw.
                LocationUpdated -= LocationChanged;
                StopListeningAsync();
                tcs.SetResult(true);
            }

            return await tcs.Task;
        }

        public async Task StopListeningAsync()
        {
            // Does nothing when no session was started or foreground listening has already ended.
            if (cts != null && _geolocation.IsListeningForeground)
            {
                _geolocation.LocationChanged -= Geolocation_LocationChanged;
                _geolocation.StopListeningForeground();
                cts.Cancel();

#if ANDROID
                var foregroundServiceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(Platforms.Android.Location.LocationService));
                Android.App.Application.Context.StopService(foregroundServiceIntent);
#endif
                await Task.CompletedTask;
            }
        }

    }
}
