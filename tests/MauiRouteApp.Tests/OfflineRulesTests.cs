/*
 * Exercises the app's offline request queue in this process, reaching App's private static members
 * by reflection and running app work on its thread through Phone.Call. Tests that look at
 * Api.RequestQueue first hold replay by clearing Api.Syncing. In finally they empty and save the
 * queue and turn Syncing back on, so later tests in the shared App collection start from an empty
 * queue that replays. Tests that need the server read its log to see which requests reached it.
 * Some tests also swap shared state such as the gateway address, the current route, private fields
 * or Geolocation.Default, and put it back in finally.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MauiRouteApp.Authentication;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier.Messages;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>The offline queue's rules, on the app running in this process.</summary>
[Collection("App")]
public class OfflineRulesTests
{
    /// <summary>
    /// A route the server holds: getRouteVersion and submitTrackPoints against it are expected to
    /// succeed once signed in and online.
    /// </summary>
    private const string RouteId = "7d530131-41cf-43a0-8921-e622c702cb84";
    private const BindingFlags NonPublicStatic = BindingFlags.NonPublic | BindingFlags.Static;
    private readonly AppFixture _app;

    public OfflineRulesTests(AppFixture app) => _app = app;

    /// <summary>
    /// Calls a private static method of App by name; a misspelt name makes the lookup null and the
    /// call throws NullReferenceException, and an exception inside the method arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object Invoke(string method, params object[] args) => typeof(App).GetMethod(method, NonPublicStatic)!.Invoke(null, args);

    /// <summary>
    /// Same lookup for a private static field of App; GetValue and SetValue with null work on the
    /// static value shared by the whole app.
    /// </summary>
    private static FieldInfo Field(string name) => typeof(App).GetField(name, NonPublicStatic)!;

    /// <summary>Holds replay (Syncing off) so queued requests stay where the test can see them.</summary>
    private void HoldReplay() => _app.Phone.Call(async () => Api.Syncing = false);

    /// <summary>Empties the queue, saves it so and lets replay run again.</summary>
    private void ReleaseReplay() => _app.Phone.Call(async () =>
    {
        // Clear alone changes only the queue in memory, so ProcessQueueChanged is awaited before
        // Syncing is set back to true.
        Api.RequestQueue.Clear();
        await Api.ProcessQueueChanged(Api.RequestQueue);
        return Api.Syncing = true;
    });

    /// <summary>
    /// Queues the way the app does: ProcessQueueRequest sets the priority and merges or drops the
    /// request, and ProcessQueueChanged runs only after that.
    /// </summary>
    private void Enqueue(Request request) => _app.Phone.Call(async () =>
    {
        await Api.ProcessQueueRequest(request, Api.RequestQueue);
        await Api.ProcessQueueChanged(Api.RequestQueue);
        return true;
    });

    private static void WaitFor(Func<bool> condition, int seconds)
    {
        // Polls every 50 ms until the condition holds or the time runs out, then asserts once more
        // so that a timeout fails the test instead of passing quietly.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;) Thread.Sleep(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Renders each request as command:priority in queue order, for example cancelStop:0.
    /// </summary>
    private static string[] Contents(AsyncPriorityQueue<Request> queue) =>
        queue.Select(r => $"{r.command}:{queue.GetPriority(r)}").ToArray();

    [Fact]
    public void SavedQueueLoadsFromTheCurrentAndTheOlderTypedArrayFormat()
    {
        // Builds the older saved form: each request's JSON with a __type member naming its
        // assembly-qualified type, all inside a plain JSON array.
        static string Old(Request r)
        {
            var o = JObject.FromObject(r);
            o["__type"] = r.GetType().AssemblyQualifiedName;
            return o.ToString();
        }
        var old = "[" + string.Join(",", new Request[]
        {
            new CancelStopRequest { stop_id = "s1" },
            new SubmitTrackPointsRequest { route_id = "r1" },
            new UploadStopCompleteSignatureRequest { stop_id = "s1" },
        }.Select(Old)) + "]";

        HoldReplay();
        try
        {
            // Loads the older array, reads what is then saved under the same key, clears memory
            // and loads again, so the second load reads what the first one wrote.
            var (fromOld, saved, fromCurrent) = _app.Phone.Call(async () =>
            {
                Preferences.Set("Api.RequestQueue", old);
                await (Task)Invoke("LoadRequestQueue");
                var fromOld = Contents(Api.RequestQueue);
                var saved = Preferences.Get("Api.RequestQueue", "");
                Api.RequestQueue.Clear();
                await (Task)Invoke("LoadRequestQueue");
                return (fromOld, saved, Contents(Api.RequestQueue));
            });

            // Signature uploads sit at 200, track points at 100 and the cancel at 0, so the loaded
            // order follows priority, not the array's order.
            Assert.Equal(new[] { "uploadStopCompleteSignature:200", "submitTrackPoints:100", "cancelStop:0" }, fromOld);
            // The saved text starts with { rather than [, so the first load rewrote the setting in
            // the current form.
            Assert.StartsWith("{", saved);
            Assert.Equal(fromOld, fromCurrent);
        }
        finally
        {
            ReleaseReplay();
        }
    }

    [Fact]
    public async Task QueueingSetsPrioritiesBatchesTrackPointsAndDropsDuplicateDeletes()
    {
        // A queue of its own rather than Api.RequestQueue, so this test needs no hold on replay.
        var queue = new AsyncPriorityQueue<Request>();
        var cancel = new CancelStopRequest();
        var photo = new UploadOrderItemPhotoRequest();
        var points = new SubmitTrackPointsRequest { route_id = "r1", trackPoints = { new TrackPoint { lat = "1" } } };
        var otherRoute = new SubmitTrackPointsRequest { route_id = "r2" };
        var delete = new DeleteOrderItemPhotosRequest { photoFile_ids = { "a", "b" } };
        var overlapping = new DeleteOrderItemPhotosRequest { photoFile_ids = { "b", "c" } };

        foreach (var request in new Request[]
        {
            cancel, photo, points, new SubmitTrackPointsRequest { route_id = "r1", trackPoints = { new TrackPoint { lat = "2" } } },
            otherRoute, delete, overlapping, new DeleteOrderItemPhotosRequest { photoFile_ids = { "a", "c" } },
        })
            await Api.ProcessQueueRequest(request, queue);

        // The second r1 track-point request merged into points. otherRoute stays separate because
        // its route differs. The last delete is dropped because a and c are both already queued.
        // overlapping is kept with only c, the id not already queued. Photo uploads and deletes
        // share priority 200 in arrival order.
        Assert.Equal(new Request[] { photo, delete, overlapping, points, otherRoute, cancel }, queue.ToArray());
        Assert.Equal(new[] { 200, 200, 200, 100, 100, 0 }, queue.Select(queue.GetPriority));
        // points now holds both fixes, its own first.
        Assert.Equal(new[] { "1", "2" }, points.trackPoints.Select(p => p.lat));
        Assert.Equal(new[] { "c" }, overlapping.photoFile_ids);
    }

    [Fact]
    public void OfflineRequestsAreQueuedOnlyWhenAskedAndTrackPointsAlwaysAre()
    {
        HoldReplay();
        try
        {
            _app.Phone.Run("offline");
            // All three calls run while the phone is offline: GetRouteVersion is expected to fail
            // and not be queued, CancelStop to be queued, and SubmitTrackPoints to be queued as
            // always.
            var (version, cancel, offlinePoints, queued) = _app.Phone.Call(async () =>
                (await Api.GetRouteVersion(RouteId), await Api.CancelStop("s1", 1, "closed"),
                 await Api.SubmitTrackPoints(RouteId, new List<TrackPoint>()), Contents(Api.RequestQueue)));
            _app.Phone.Run("online");
            // Back online, track points still go to the queue with ok true; since replay is held,
            // route=r2 must not appear in the server log.
            var onlinePoints = _app.Phone.Call(() => Api.SubmitTrackPoints("r2", new List<TrackPoint>()));

            Assert.False(version.ok || version.IsQueued);
            Assert.True(version.IsNetworkError);
            Assert.StartsWith("Unable to connect", version.message);
            Assert.True(cancel.IsQueued && !cancel.ok);
            Assert.True(offlinePoints.IsQueued && !offlinePoints.ok);
            Assert.Equal(new[] { "submitTrackPoints:100", "cancelStop:0" }, queued);
            Assert.True(onlinePoints.IsQueued && onlinePoints.ok);
            // Three requests: the cancel and the RouteId track points from offline, plus r2, which
            // was not merged with them because its route differs.
            Assert.Equal(3, Api.RequestQueue.Count);
            Assert.DoesNotContain("route=r2", _app.Server.ServerLog);
        }
        finally
        {
            _app.Phone.Run("online");
            ReleaseReplay();
        }
    }

    [Fact]
    public void ARequestThatCannotReachTheServerIsQueuedWhenAskedWhileOnline()
    {
        var gateway = GatewayService.GatewayAddress;
        HoldReplay();
        try
        {
            var (cancel, queued) = _app.Phone.Call(async () =>
            {
                // A loopback address the test expects to refuse connections, so the request fails
                // while the phone still counts as online.
                GatewayService.GatewayAddress = "http://127.0.0.1:9";
                return (await Api.CancelStop("s1", 1, "closed"), Contents(Api.RequestQueue));
            });

            Assert.True(cancel.IsQueued && cancel.IsNetworkError);
            Assert.Equal(new[] { "cancelStop:0" }, queued);
        }
        finally
        {
            GatewayService.GatewayAddress = gateway;
            ReleaseReplay();
        }
    }

    [Fact]
    public void An401WithWwwAuthenticateIsRetriedOnceWithARefreshedToken()
    {
        // Base64url without padding, the encoding JWT segments use: '=' trimmed, '+' made '-' and
        // '/' made '_'.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // An unsigned token whose exp lies five minutes in the past, carrying the driver id 1001
        // that the fixture signs in with.
        var expired = Part("{\"alg\":\"none\"}") + "." +
            Part($"{{\"ez.delivery/unified_user_id\":\"1001\",\"exp\":{DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()}}}") + ".";

        var (ok, token) = _app.Phone.Call(async () =>
        {
            // Signs in first, then overwrites the stored access token with the expired one so the
            // next call meets a 401.
            await Auth.Client.LoginAsync();
            await App.CrossStorage.Secure.InsertObject("accessToken", expired);
            var response = await Api.GetRouteVersion(RouteId);
            return (response.ok, await App.CrossStorage.Secure.GetObject<string>("accessToken", () => ""));
        });

        Assert.True(ok);
        // The stored token must have changed, showing that a refreshed token was saved.
        Assert.NotEqual(expired, token);
        // Expects the 401 in the log followed by a getRouteVersion line ending in ok, waiting up
        // to 5 s for the log to show it.
        WaitFor(() => Regex.IsMatch(_app.Server.ServerLog, @"error: 401 token expired\s+\S+ getRouteVersion .* ok"), 5);
    }

    [Fact]
    public void PositionFixesPassTheStationaryAndTenSecondFilters()
    {
        // Saves the current route and both private filter fields so that finally can put them back
        // for the other tests.
        var saved = (App.CurrentRoute, Field("lastTrackPoint").GetValue(null), Field("stillStopped").GetValue(null));
        HoldReplay();
        try
        {
            var points = _app.Phone.Call(async () =>
            {
                // German culture writes decimals with a comma; the assertions expect 39.9 with a
                // point regardless.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                App.CurrentRoute = new Route { _id = "fixes" };
                Field("lastTrackPoint").SetValue(null, null);
                Field("stillStopped").SetValue(null, false);
                void Fix(double speed) => Invoke("HandlePositionUpdate", new GeolocationLocationChangedEventArgs(new Location(39.9, -82.9) { Speed = speed }));
                // Moves the last point's clientTimestamp back by 10000, which the test treats as
                // ten seconds passing without a real wait.
                void TenSecondsPass() => ((TrackPoint)Field("lastTrackPoint").GetValue(null)!).clientTimestamp -= 10000;

                Fix(0);             // the first stationary fix: a point
                Fix(5);             // moving, but within 10 s of it: none
                Fix(0);
                TenSecondsPass();
                Fix(0);             // still stopped: none
                Fix(5);             // moving, 10 s on: a point
                return Api.RequestQueue.OfType<SubmitTrackPointsRequest>().Single(r => r.route_id == "fixes").trackPoints;
            });

            // Two points: the first stationary fix with speed 0, and the moving fix with Speed 5
            // stored as 50000.
            Assert.Equal(new long[] { 0, 50000 }, points.Select(p => p.speed));
            Assert.All(points, p => Assert.Equal(("39.9", "-82.9"), (p.lat, p.lng)));
        }
        finally
        {
            App.CurrentRoute = saved.Item1;
            Field("lastTrackPoint").SetValue(null, saved.Item2);
            Field("stillStopped").SetValue(null, saved.Item3);
            ReleaseReplay();
        }
    }

    /// <summary>A location service whose reads fail while it is off, as with GPS disabled.</summary>
    private sealed class SwitchedGeolocation : IGeolocation
    {
        /// <summary>
        /// Volatile because location reads can run on other threads while the test switches the
        /// service on.
        /// </summary>
        public volatile bool On;
        /// <summary>
        /// Incremented with Interlocked inside failing reads and polled by WaitFor from the test
        /// thread.
        /// </summary>
        public int FailedReads;
        public bool IsListeningForeground { get; private set; }
        public bool IsEnabled => true;
        /// <summary>
        /// Neither event ever fires; added handlers are simply dropped.
        /// </summary>
        public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }
        public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }
        public Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
        public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => On
            ? Task.FromResult(new Location(39.9, -82.9))
            : Task.FromException<Location>(new FeatureNotEnabledException($"read {Interlocked.Increment(ref FailedReads)} failed"));
        /// <summary>
        /// Records that listening started so the test can check that Update stopped it again.
        /// </summary>
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(IsListeningForeground = true);
        public void StopListeningForeground() => IsListeningForeground = false;
    }

    [Fact]
    public async Task TrackingOutlastsAFailedReadAndUpdateStopsListeningAtItsFirstFix()
    {
        // Replaces Geolocation.Default through its non-public SetDefault; the device's own service
        // is restored in finally.
        static void Install(IGeolocation g) => typeof(Geolocation).GetMethod("SetDefault", NonPublicStatic)!.Invoke(null, new object[] { g });
        var device = Geolocation.Default;
        var gps = new SwitchedGeolocation();
        Install(gps);
        try
        {
            var update = new GeolocationTracker().Update();
            // Lets at least one read fail before turning the service on, so Update has to outlast
            // a failure before getting its fix.
            WaitFor(() => gps.FailedReads > 0, 5);
            gps.On = true;

            // Update is expected to finish with true within 20 s of the first good fix, and to
            // have stopped listening by then.
            Assert.True(await update.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.False(gps.IsListeningForeground);
        }
        finally
        {
            Install(device);
        }
    }

    [Fact]
    public async Task ReplayKeepsARefusedRequestAtTheHeadAndSlowsDownAfterFiveFailures()
    {
        // Signs in so that replayed requests are accepted; the result itself is not checked.
        _app.Phone.Call(async () => (await Auth.Client.LoginAsync()).IsError);
        // A success first, so the count of failures in a row starts at zero.
        Enqueue(new SubmitTrackPointsRequest { route_id = RouteId });
        // Replay sent the track points and removed them once the queue is empty.
        WaitFor(() => Api.RequestQueue.Count == 0, 20);

        var throttled = new TaskCompletionSource<string>();
        // Captures the failure message at the moment throttling turns on.
        Action<bool> watch = on => { if (on) throttled.TrySetResult(Api.FailedQueuedRequestErrorMessage); };
        var refused = new CancelStopRequest { stop_id = "no-such-stop", cancelReason = "closed" };
        Api.IsThrottlingRequestsChanged += watch;
        try
        {
            Enqueue(refused);
            // The extra 2 s pause gives any further retries time to reach the log before the six
            // tries for the stop are counted.
            var error = await throttled.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.Delay(2000);

            Assert.Equal("Unknown stop no-such-stop", error);
            Assert.Equal(6, Regex.Matches(_app.Server.ServerLog, "stop=no-such-stop").Count);
            // The refused request is never dropped: it stays alone at the head of the queue.
            Assert.Same(refused, Api.RequestQueue.Single());
        }
        finally
        {
            Api.IsThrottlingRequestsChanged -= watch;
            // Leaves replay at its normal pace: the next success ends the slow-down.
            var resumed = new TaskCompletionSource<bool>();
            // Completes once throttling turns off again.
            Action<bool> off = on => { if (!on) resumed.TrySetResult(true); };
            Api.IsThrottlingRequestsChanged += off;
            _app.Phone.Call(async () => { await Api.RemoveRequestFromQueue(refused); return true; });
            Enqueue(new SubmitTrackPointsRequest { route_id = RouteId });
            // Waits at most 20 s and asserts nothing, so a slow resume cannot fail the test from
            // inside finally.
            await Task.WhenAny(resumed.Task, Task.Delay(20000));
            Api.IsThrottlingRequestsChanged -= off;
        }
    }
}
