/*
 * Runs the delivery-route app: it builds the shell and diagnostic console, restores the saved
 * route and offline request queue, and handles login, stop actions, location tracking and map
 * drawing. Login, by password or through Auth0, loads the driver and route, asks for background
 * location permission and opens the route summary. Each stop action calls Api, treats a queued
 * response like success, updates CurrentRoute in place, saves it to secure storage, refreshes any
 * visible RouteDetailsForm and, when a server response carries a newer route version, refetches
 * and merges the route. Position fixes redraw the map and feed throttled track points into Api's
 * priority queue, whose handlers below set priorities, merge duplicates and save the queue after
 * each change.
 */
#pragma warning disable CS8618

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Plugin.Firebase.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace MauiRouteApp;

using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Messages;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Extensions;
using MauiRouteApp.Components;
using MauiRouteApp.Views;
using MauiRouteApp.Authentication;

using System.Diagnostics;

using static MauiRouteApp.Views.SignatureForm;
using static MauiRouteApp.Views.RouteDetailsForm;
using Console = Components.Console;
using Microsoft.Maui.Networking;
using Duende.IdentityModel.OidcClient;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MauiRouteApp.Interfaces;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;

/// <summary>
/// The application.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Accept-button label shared by the single-button alerts in this class.
    /// </summary>
    public static string buttonText = "OK";
    /// <summary>
    /// Reset by Logout and read by ShowCurrentFormBasedOnRouteState to decide whether tracking
    /// starts while a route is still awaiting its start.
    /// </summary>
    private static bool _hasSeenSummaryForm = false;
    public static bool UseAuth0 = true;
    /// <summary>
    /// Custom dialog used by the static DisplayAlert helper; it is replaced in the constructor and
    /// again in Init.
    /// </summary>
    private static AlertDialog _alertDialog = new AlertDialog();
    public static string Version;
    /// <summary>
    /// Set by HandlePositionUpdate after the first slow fix, so that later slow fixes are skipped
    /// until the speed rises again.
    /// </summary>
    private static bool stillStopped = false;
    /// <summary>
    /// Shared by both login paths so a second tap while a login is running returns at once; each
    /// path clears it in its finally block.
    /// </summary>
    private static bool isLoginInProgress = false;
    /// <summary>
    /// Static handle to the single App instance, set first in the constructor so static members
    /// such as Init and TakePhoto can reach MainPage.
    /// </summary>
    private static App _app;
    public static ICrossUtils CrossUtils;
    private static ContentPage _currentPage;
    public const bool IsDebug = false;
    /// <summary>
    /// Grid that hosts forms for ShowContentPage, DisposeForm and ProcessNotifications; only Init
    /// creates it.
    /// </summary>
    private static Grid _content;
    private static Grid _rootGrid;
    public static Components.Console Console;
    private static LoginForm _loginForm;
    private static RouteSummaryForm _routeSummaryForm;
    private static Form _form;

    /// <summary>
    /// Initializes a new instance of the <see cref="App"/> class.
    /// </summary>
    public App()
    {
        // Assigned before anything else so that static helpers called during start-up already see
        // this instance.
        _app = this;
        InitializeComponent();
        // The console must exist before InitGeolocationTracker runs, because that method registers
        // a console command on it.
        InitConsole();
        InitGeolocationTracker();
        // Created before InitializeAsyncComponents starts, because LoadRequestQueue reads
        // CrossStorage.LocalMachine.
        CrossStorage = new CrossStorage();
        AppShell shell = new AppShell();
        MainPage = shell; // set it to MainPage
        shell.FlyoutBehavior = FlyoutBehavior.Disabled;
        // Registers the route name so that GoToAsync("routeSummaryForm") in the login paths can
        // resolve it.
        Routing.RegisterRoute("routeSummaryForm", typeof(RouteSummaryForm));

        LoadingOverlay = new();
        // Started without awaiting, so the constructor returns before the saved route and queue
        // have been loaded.
        InitializeAsyncComponents();
        _alertDialog = new();
    }
    public static CrossStorage CrossStorage { get; private set; }
    public static CrossStorage crossStorage { get; private set; }
    public event EventHandler<LoginEventArgs> LoginEvent;
    /// <summary>
    /// Resolves a service from the MAUI dependency container through the current handler. Until a
    /// handler is attached to Current there is no container, and this throws instead of returning
    /// null.
    /// </summary>
    public static T GetService<T>()
    {
        var services = Current?.Handler?.MauiContext?.Services
            ?? throw new InvalidOperationException("The DI container is not yet available.");
        return services.GetRequiredService<T>();
    }

    /// <summary>
    /// Subscribes the Api queue events first, then restores the route, then the queue. Restoring
    /// the queue raises a save through HandleApiProcessQueueChanged, so the handlers must already
    /// be attached.
    /// </summary>
    private async void InitializeAsyncComponents()
    {
        MauiRouteApp.Api.IsProcessingQueueChanged += HandleApiIsProcessingQueueChanged;
        MauiRouteApp.Api.ProcessQueueRequest += HandleApiProcessQueueRequest;
        MauiRouteApp.Api.ProcessQueuedRequestCompleted += HandleApiProcessQueuedRequestCompleted;
        MauiRouteApp.Api.ProcessQueueChanged += HandleApiProcessQueueChanged;
        MauiRouteApp.Api.IsThrottlingRequestsChanged += HandleApiThrottlingRequestsChanged;
        await LoadCurrentRoute();
        await LoadRequestQueue();
    }

    /// <summary>
    /// Creates the hidden diagnostic console. A failure is only written to the system console,
    /// which leaves the static Console null.
    /// </summary>
    private void InitConsole()
    {
        try
        {
            Console = new Components.Console()
            {
                IsVisible = false
            };
            System.Console.WriteLine("Console instance created in InitConsole");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Exception in InitConsole: " + ex.Message);
            System.Console.WriteLine("Stack Trace: " + ex.StackTrace);
        }
    }



    /// <summary>
    /// Creates the tracker, wires its updates to HandlePositionUpdate and publishes it through the
    /// static property. It also adds an "updatepos" console command that forces one location read
    /// and logs any error.
    /// </summary>
    private void InitGeolocationTracker()
    {
        var geolocationTracker = new GeolocationTracker();
        geolocationTracker.LocationUpdated += HandlePositionUpdate;
        GeolocationTracker = geolocationTracker;
        Console.AddCommand("updatepos", async (args) =>
        {
            if (geolocationTracker != null)
            {
                try
                {
                    await geolocationTracker.GetLocationAsync();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error getting location: " + ex.Message);
                }
            }
            else
            {
                System.Console.WriteLine("GeolocationTracker is not initialized.");
            }
        });
    }

    public static LoadingOverlay LoadingOverlay { get; private set; }
    public static RouteMapOverlay RouteMapOverlay { get; private set; }
    public static Driver CurrentDriver { get; set; }
    public static GeolocationTracker GeolocationTracker { get; private set; }
    public static Route CurrentRoute { get; set; }

    /// <summary>
    /// Checks the always-on location permission. If it is not granted, a disclosure with
    /// Approve/Deny is shown first; Deny returns without asking the OS. Once permission is granted
    /// it opens the route summary unless that page is already on screen, then refreshes the page
    /// actually displayed.
    /// </summary>
    public static async Task EnableLocationTracking()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
        if (status != PermissionStatus.Granted)
        {
            var confirm = await Application.Current.MainPage.DisplayAlert(
                "Location Required",
                "CylaTro collects location data to enable managers, dispatchers, and sales staff to track the progress of part deliveries as you progress along your route, even when the app is closed or not in use.",
                "Approve",
                "Deny");

            if (!confirm)
            {
				return;
			}

            status = await Permissions.RequestAsync<Permissions.LocationAlways>();
        }
        if (status == PermissionStatus.Granted) // if we have permission
        {
            if (Shell.Current.CurrentPage is not RouteSummaryForm) // the sign-in may have opened it already
            {
                await Shell.Current.GoToAsync(("routeSummaryForm"));
            }
            _routeSummaryForm = Shell.Current.CurrentPage as RouteSummaryForm; // the form shown, not an off-screen one
            _routeSummaryForm?.Update();
        }
        else
        {
            System.Console.WriteLine("Location permission denied");
        }
    }

    /// <summary>
    /// Password login. It loads the driver, then the driver's route, and a route failure is only
    /// logged. It then asks for location permission, opens the summary when that is granted, and
    /// finally calls EnableLocationTracking. If permission was granted, that call sees the summary
    /// already open and only refreshes it. If permission was denied, it shows its own Approve/Deny
    /// prompt.
    /// </summary>
    public static async Task OnLoginAsync(object sender, LoginEventArgs e)
    {
        if (isLoginInProgress)
        {
            System.Console.WriteLine("Login already in progress, skipping...");
            return;
        }

        isLoginInProgress = true;
        try
        {
            var loginResponse = await Api.Login(e.Username, e.Password);
            // Both flags are locals that start false on every call, so whenever permission is not
            // granted the disclosure is shown once, right before the OS request.
            bool hasShownAlert = false;
            bool wasDenied = false;
            System.Console.WriteLine("Login response: ok " + loginResponse.ok + ", message: " + loginResponse.message);

            string titleText = "Location Required";

            if (loginResponse.ok)
            {
                System.Console.WriteLine("Login successful");
                CurrentDriver = loginResponse.driver;

                // Passes the app's version string with the driver id when asking for the route.
                var routeResponse = await Api.GetRouteForDriver(loginResponse.driver._id, AppInfo.VersionString);
                System.Console.WriteLine("Route response: " + JsonConvert.SerializeObject(routeResponse));

                if (routeResponse.ok)
                {
                    CurrentRoute = routeResponse.route;
                }
                else
                {
                    System.Console.WriteLine("Failed to fetch route data");
                }

                // 🔒 Pre-check and request location permissions with message
                var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                if (status != PermissionStatus.Granted && !wasDenied)
                {
                    if (!hasShownAlert)
                    {
                        await Application.Current.MainPage.DisplayAlert(
                            titleText,
                            "CylaTro collects location data to enable managers, dispatchers, and sales staff to track the progress of part deliveries as you progress along your route, even when the app is closed or not in use.",
                            "Next");
                        hasShownAlert = true;
                    }

                    status = await Permissions.RequestAsync<Permissions.LocationAlways>();
                }

                if (status == PermissionStatus.Granted)
                {
                    await Shell.Current.GoToAsync(("routeSummaryForm"));
                }
                else
                {
                    System.Console.WriteLine("Location permission denied");
                }

                await EnableLocationTracking();
            }
            else
            {
                // The "not found" alert appears only when the response carries no driver. Any
                // other failure is only logged.
                if (loginResponse.driver == null)
                {
                    await (Application.Current?.MainPage).DisplayAlert("Error", "That username/password combination cannot be found.", "Dismiss");
                }
                System.Console.WriteLine("Login failed");
            }

            System.Console.WriteLine("Navigating to RouteSummary page");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Exception in OnLoginAsync: " + ex.Message);
            System.Console.WriteLine("Stack Trace: " + ex.StackTrace);
        }
        finally
        {
            System.Console.WriteLine("OnLoginAsync completed");
            // Cleared in finally so that an exception cannot leave later logins blocked.
            isLoginInProgress = false;
        }
    }

    /// <summary>
    /// Auth0 login through the OIDC client. On success it refreshes the token, takes the driver
    /// identity from GatewayService and fetches the driver's routes as an array with an empty
    /// driver id, keeping the first. On an exception it tries to log out of the identity provider,
    /// then rethrows, so callers must handle the failure.
    /// </summary>
    public static async Task OnAuth0Login(object sender)
    {
        if (isLoginInProgress)
        {
            System.Console.WriteLine("Login already in progress, skipping...");
            return;
        }

        isLoginInProgress = true;

        try
        {
            try
            {
                LoginResult auth0Result = await Auth.Client.LoginAsync();
                if (!auth0Result.IsError)
                {
                    System.Console.WriteLine("Auth0 Login successful");
                    await Auth.Client.RefreshTokenAsync();
                    CurrentDriver = await GatewayService.GetDriverIdentity();

                    var routeResponse = await Api.GetRouteForDriverAsArray("", AppInfo.VersionString);
                    // A null array is treated as empty, so the length check below cannot throw;
                    // routes[0] is read only when at least one route exists.
                    var routes = routeResponse.routes ?? Array.Empty<Route>();
                    var hasRoutes = routes.Length > 0;
                    if (routeResponse.ok && hasRoutes)
                    {
                        CurrentRoute = routes[0];
                    }
                    else
                    {
                        System.Console.WriteLine("Failed to fetch route data");
                    }

                    await EnableLocationTracking();
                    // Success
                }
                else
                {
                    await (Application.Current?.MainPage).DisplayAlert(
                        "Error",
                        auth0Result.Error,
                        "Dismiss");
                    System.Console.WriteLine("Auth0 Login failed");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Exception in OnAuth0Login: {ex.Message}");
                System.Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                // ✅ Force logout to avoid stale cached data
                try
                {
                    await Auth.Client.LogoutAsync();
                }
                catch (Exception logoutEx)
                {
                    System.Console.WriteLine("LogoutAsync after failed login also threw: " + logoutEx.Message);
                }

                // The new exception carries only the original message, not the original exception
                // object.
                throw new InvalidOperationException($"OnAuth0Login failed: {ex.Message}");
            }
        }
        finally
        {
            System.Console.WriteLine("OnAuth0Login completed");
            isLoginInProgress = false;
        }
    }

    /// <summary>
    /// Event-style wrapper that starts OnLoginAsync without awaiting it; OnLoginAsync catches its
    /// own exceptions.
    /// </summary>
    private void OnLogin(object sender, LoginEventArgs e)
    {
        System.Console.WriteLine("OnLogin called");
        OnLoginAsync(sender, e);
    }

    /// <summary>
    /// Cancels a stop after the driver gives a reason. A queued request counts as success, and only
    /// a live failure shows an alert and stops the method. The stop is then marked both cancelled
    /// and postponed with the same timestamp, its actual timestamps are cleared, the route is saved
    /// and the details list is refreshed.
    /// </summary>
    private static async Task CancelStop(string stopId)
    {
        Stop stop = CurrentRoute.GetStopById(stopId);
        if (stop == null) { return; }

        string reason = await Application.Current.MainPage.DisplayPromptAsync(
            "Confirm Cancel Stop",
            "Required: why are you canceling this stop?",
            "OK",
            "Cancel",
            keyboard: Keyboard.Text,
            maxLength: 200,
            initialValue: ""
        );
        var now = Utils.NowMilliseconds();

        // DisplayPromptAsync returns null when Cancel is pressed, and an empty reason is rejected
        // the same way, so a cancellation always has a reason.
        if (string.IsNullOrEmpty(reason))
        {
            // User clicked Cancel
            return;
        }

        var response = await LoadingOverlay.ShowUntilDone(async () =>
        {
            return await Api.CancelStop(stop._id, now, reason);
        });

        if (!response.IsQueued)
        {
            if (!response.ok)
            {
                var title = "Cancel Stop Failed";
                var message = response.message;
                await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
                return;
            }
        }

        // Any in-progress edit is dropped so that a stale SelectedStop clone cannot later
        // overwrite the cancelled stop.
        CurrentRoute.SelectedStop = null;
        stop.ClearActualTimestamps();
        stop.cancelReason = reason;
        stop.cancelledTimestamp = now;
        stop.postponedTimestamp = now;
        stop.isCanceled = true;
        stop.isPostponed = true;

        await PersistCurrentRoute();

        var routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
        if (routeDetailsForm != null)
        {
            routeDetailsForm.Update();
        }

        // The route-version check runs only for responses that were not queued.
        if (!response.IsQueued)
        {
            UpdateRouteIfDifferentVersion(response.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
        };
    }

    /// <summary>
    /// Clears the route in memory, removes it from secure storage (PersistCurrentRoute does that
    /// for a null route) and redraws the map, which then has no pins.
    /// </summary>
    public static async Task ClearRoute()
    {
        CurrentRoute = null;
        await PersistCurrentRoute();
        await UpdateRouteMap();
    }

    /// <summary>
    /// Shows the custom two-button dialog and returns the choice. Any empty argument, a missing
    /// dialog or a missing MAUI context returns false, so callers that ask for confirmation treat
    /// these cases as "NO".
    /// </summary>
    public static async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
    {
        System.Console.WriteLine(
            "DisplayAlert called with title: " + title + ", message: " + message + ", accept: " + accept +
            ", cancel: " + cancel);
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(message) || string.IsNullOrEmpty(accept) ||
            string.IsNullOrEmpty(cancel))
        {
            System.Console.WriteLine("One or more parameters are null or empty");
            return false;
        }

        if (_alertDialog == null)
        {
            System.Console.WriteLine("_alertDialog is null");
            return false;
        }

        var mauiContext = Application.Current?.MainPage?.Handler?.MauiContext;

        if (mauiContext == null)
        {
            System.Console.WriteLine("mauiContext is null");
            return false;
        }

        return await _alertDialog.Show(mauiContext, title, message, accept, cancel);
    }

    /// <summary>
    /// Removes a form from the content grid; a form that is not a child of the grid is ignored.
    /// </summary>
    public static void DisposeForm(MauiRouteApp.Views.Form form)
    {
        if (!_content.Children.Contains(form)) return;

        _content.Children.Remove(form);
    }

    /// <summary>
    /// Builds a random route for testing: stops, each with orders, each with delivery or pickup
    /// items, with child ids linked to their parents. Each loop bound calls Utils.RandomLong again
    /// on every check, so the count is not fixed by a single draw.
    /// </summary>
    public static Route GenerateTestRoute()
    {
        Route route = new()
        {
            startingAddress = Utils.RandomAddress()
        };

        for (int i = 0; i < Utils.RandomLong(5, 10); i++)
        {
            // 86400000 ms is one day (24 × 60 × 60 × 1000), so with a factor of 5 to 15 the
            // expected arrival falls that many days ahead.
            Stop stop = new()
            {
                _id = Utils.RandomString(16),
                expectedArrivalTimestamp = Utils.NowMilliseconds() + 86400000 * Utils.RandomLong(5, 15),
                customerAddress = Utils.RandomAddress(),
                customerName = Utils.RandomThing(),
                customerPhone = "11234567890"
            };
            for (int j = 0; j < Utils.RandomLong(2, 6); j++)
            {
                Order order = new()
                {
                    _id = Utils.RandomString(16),
                    stop_id = stop._id,
                    salesPerson = Utils.RandomThing(),
                    invoiceNumber = Utils.RandomLong(250000, 750000).ToString(),
                    orderNumber = Utils.RandomLong(250000, 750000).ToString(),
                    notes = Utils.RandomThing()
                };
                for (int k = 0; k < Utils.RandomLong(1, 3); k++)
                {
                    OrderItem orderItem = new()
                    {
                        _id = Utils.RandomString(16),
                        order_id = order._id,
                        action = Utils.RandomBool() ? OrderItemAction.deliver : OrderItemAction.pickup,
                        partDescription = Utils.RandomThing(),
                        notes = Utils.RandomThing()
                    };
                    order.orderItems.Add(orderItem);
                }
                stop.orders.Add(order);
            }
            route.stops.Add(stop);
        }
        return route;
    }

    /// <summary>
    /// Keeps the server's route but carries over the local photos the server cannot have yet. It
    /// matches stops, orders and items by id, and for each matched item copies only the files
    /// flagged local or queued. Everything else comes from the remote route, and local stops
    /// missing from the remote route are dropped. If one side is null, the other is returned
    /// unchanged.
    /// </summary>
    private static Route MergeLocalRouteIntoRemoteRoute(Route remoteRoute, Route localRoute)
    {
        if (localRoute == null)
        {
            return remoteRoute;
        }

        if (remoteRoute == null)
        {
            return localRoute;
        }

        foreach (var localStop in localRoute.stops)
        {
            var remoteStop = remoteRoute.GetStopById(localStop._id);
            if (remoteStop != null)
            {
                foreach (var localOrder in localStop.orders)
                {
                    var remoteOrder = remoteStop.GetOrderById(localOrder._id);
                    if (remoteOrder != null)
                    {
                        foreach (var localOrderItem in localOrder.orderItems)
                        {
                            var remoteOrderItem = remoteOrder.GetOrderItemById(localOrderItem._id);
                            if (remoteOrderItem != null)
                            {
                                remoteOrderItem.TransientFileStore.AddMany(localOrderItem.TransientFileStore.Items.Where(
                                    tf => tf.IsLocal || tf.IsQueued
                                ).ToList());
                            }
                        }
                    }
                }
            }
        }

        return remoteRoute;
    }

    private static void HandleApiIsProcessingQueueChanged(bool isProcessingQueue)
    {
    }

    /// <summary>
    /// Chooses how a new Api request enters the queue. Photo and signature uploads and photo
    /// deletes go in at High priority, track points at Medium, and everything else at Low. Delete
    /// and track-point requests are first merged with matching requests already in the queue.
    /// </summary>
    private static async Task HandleApiProcessQueueRequest(Request requestToQueue, AsyncPriorityQueue<Request> queue)
    {
        switch (requestToQueue)
        {
            case UploadOrderItemPhotoRequest:
            case UploadStopCompleteSignatureRequest:
                queue.Enqueue(requestToQueue, RequestPriority.High); /* PRIORITY 200: FILE UPLOADS !!IMPORTANT */
                break;
            case DeleteOrderItemPhotosRequest deleteOrderItemPhotosRequest:
                {
                    // A deferred query over the queue: every photo id already covered by a queued
                    // delete request, with duplicates removed.
                    var pendingDeletePhotoFileIds = queue
                        .Where(req => req.Command == Command.deleteOrderItemPhotos)
                        .Cast<DeleteOrderItemPhotosRequest>()
                        .SelectMany(req => req.photoFile_ids).Distinct();
                    var photoIdsToDelete = deleteOrderItemPhotosRequest.photoFile_ids.ToList();

                    // The loop runs over a copy of the list so ids can be removed from the request
                    // while iterating. For example, with {a,b} already queued, an incoming {b,c}
                    // is trimmed to {c} and enqueued, while an incoming {a} is emptied and not
                    // enqueued at all.
                    foreach (var photoId in photoIdsToDelete)
                    {
                        if (pendingDeletePhotoFileIds.Contains(photoId))
                        {
                            deleteOrderItemPhotosRequest.photoFile_ids.Remove(photoId);
                        }
                    }

                    if (deleteOrderItemPhotosRequest.photoFile_ids.Count > 0)
                    {
                        queue.Enqueue(
                            requestToQueue,
                            RequestPriority.High); /* PRIORITY 200: FILE DELETES !!IMPORTANT */
                    }

                    break;
                }
            case SubmitTrackPointsRequest trackPointsRequest:
                {
                    // If a track-point request for the same route is already queued, the new
                    // points are appended to it and nothing new is enqueued. This keeps one batch
                    // per route. The scan runs over a snapshot of the queue.
                    foreach (var req in queue.ToList())
                    {
                        if (req is SubmitTrackPointsRequest existingTrackPointsRequest)
                        {
                            if (existingTrackPointsRequest.route_id == trackPointsRequest.route_id)
                            {
                                foreach (TrackPoint trackPoint in trackPointsRequest.trackPoints)
                                {
                                    existingTrackPointsRequest.trackPoints.Add(trackPoint);
                                }
                                return;
                            }
                        }
                    }

                    queue.Enqueue(requestToQueue,
                        RequestPriority.Medium); /* PRIORITY 100: TRACK POINT UPDATES, TO BE BATCHED IF NEED BE !!IMPORTANT */
                    break;
                }
            default:
                queue.Enqueue(requestToQueue, RequestPriority.Low);
                break;
        }
    }

    /// <summary>
    /// Saves the whole queue after every change so that it survives an app restart.
    /// </summary>
    private static async Task HandleApiProcessQueueChanged(AsyncPriorityQueue<Request> queue)
    {
        await SaveRequestQueue();
    }

    /// <summary>
    /// Runs after a queued request was sent. A failed response is logged and thrown back to the
    /// caller. An upload success marks the matching local photo as remote and stores the server's
    /// file id. A delete success removes those photos from the item's file store.
    /// </summary>
    private static async Task<bool> HandleApiProcessQueuedRequestCompleted(Response response, AsyncPriorityQueue<Request> queue)
    {
        if (!response.ok)
        {
            Utils.Log(response.message);
            throw new Exception(response.message);
        }

        Request request = response.Request;
        switch (request)
        {
            case UploadOrderItemPhotoRequest:
                UploadOrderItemPhotoResponse uploadPhotoResponse = (UploadOrderItemPhotoResponse)response;
                // Uploaded photos are found by the local file name that the upload request kept.
                OrderItemPhoto orderItemPhoto = CurrentRoute.GetOrderItemPhotoById(((UploadOrderItemPhotoRequest)request).LocalFileName);

                if (orderItemPhoto != null)
                {
                    orderItemPhoto.IsRemote = true;
                    orderItemPhoto.Identifier = uploadPhotoResponse.file_id;
                }
                break;

            case DeleteOrderItemPhotosRequest req:
                OrderItem orderItem = CurrentRoute.GetOrderItemById(req.orderItem_id);
                orderItem?.TransientFileStore.DeleteMany(req.photoFile_ids); // may already be deleted!!
                break;
        }

        return response.ok;
    }

    private static void HandleApiThrottlingRequestsChanged(bool throttling)
    {
    }

    /// <summary>
    /// Completes the selected stop from the signature form. It sends the completion, saves the
    /// timestamp, logs analytics, uploads the signature if one was drawn, writes the edited clone
    /// back into the stop list and navigates back. It then works through each item's photos,
    /// uploading, unqueueing or deleting them. All of this runs under the loading overlay, and any
    /// exception becomes an alert.
    /// </summary>
    public static async Task HandleSignatureFormComplete(object sender, CompleteEventArgs e)
    {
        var currentStop = CurrentRoute.SelectedStop;
        var now = Utils.NowMilliseconds();

        // Writes the signature bytes to a file in app data named by a new GUID, then asks Api to
        // upload that file by name. A live failure or an exception shows an alert but does not
        // stop the completion.
        async Task SaveAndUploadSignature()
        {
            try
            {
                // Save signature to the local file system
                var signatureFileName = Guid.NewGuid().ToString();
                var signatureFilePath = Path.Combine(FileSystem.AppDataDirectory, signatureFileName);

                using (var memoryStream = new MemoryStream(e.Signature))
                using (var fileStream = System.IO.File.OpenWrite(signatureFilePath))
                {
                    await memoryStream.CopyToAsync(fileStream);
                }

                // Upload the signature file
                var uploadResponse = await Api.UploadStopCompleteSignature(currentStop._id, signatureFileName);
                if (!uploadResponse.IsQueued && !uploadResponse.ok)
                {
                    await Application.Current.MainPage.DisplayAlert("Failed to upload signature", uploadResponse.message, buttonText);
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Failed to upload signature", ex.Message, buttonText);
            }
        }

        await LoadingOverlay.ShowUntilDone(async () =>
        {
            try
            {
                var completeStopResponse = await Api.CompleteStop(
                    now,
                    currentStop.GetCompletedOrderItemIds(),
                    currentStop.notes,
                    currentStop.paymentAmount,
                    currentStop.paymentKind,
                    currentStop.paymentReferenceNumber,
                    currentStop.signatureName,
                    currentStop._id
                );

                // A queued completion counts as success. Only a live failure stops here, before
                // any local state changes.
                if (!completeStopResponse.IsQueued && !completeStopResponse.ok)
                {
                    await Application.Current.MainPage.DisplayAlert("Failed to Complete Stop", completeStopResponse.message, buttonText);
                    return;
                }

                // The timestamp is set on SelectedStop, the edited clone, which the next steps
                // copy back into the stop list.
                currentStop.actualCompleteTimestamp = now;
                await PersistCurrentRoute();

                var osName = DeviceInfo.Current.Platform.ToString();
                LogFirebaseEvent("completedStop", new Dictionary<string, object>
                {
                    { "siteId", CurrentRoute.site_id },
                    { "routeId", CurrentRoute._id },
                    { "stopId", currentStop._id },
                    { "stopName", currentStop.customerName },
                    { "osName", osName },
                });

                // Save and upload the signature if there is one.
                if (e.Signature != null)
                {
                    await SaveAndUploadSignature();
                }

                // The clone replaces the original stop at the same index and the selection is
                // cleared. An id missing from the list gives index -1, and the indexer then throws
                // into the catch below.
                var stopIndex = CurrentRoute.stops.FindIndex(stop => stop._id == CurrentRoute.SelectedStop._id);
                CurrentRoute.stops[stopIndex] = CurrentRoute.SelectedStop;
                CurrentRoute.SelectedStop = null;

                // When editing, the method pops two pages; otherwise it pops three.
                if (e.IsEditing)
                {
                    await Shell.Current.GoToAsync("../..");
                }
                else
                {
                    await Shell.Current.GoToAsync("../../..");
                }

                // Process photo uploads and file deletions
                foreach (var order in currentStop.orders)
                {
                    foreach (var orderItem in order.orderItems)
                    {
                        var photoFileIDsToDelete = new List<string>();
                        foreach (var orderItemPhoto in orderItem.TransientFileStore.Items)
                        {
                            // DELETE condition 1:
                            // If the photo is new (never uploaded)
                            // and marked for deletion, we should delete it from
                            // the app cache on the mobile device.
                            if (!orderItemPhoto.IsRemote && orderItemPhoto.IsPendingDelete)
                            {
                                await CrossStorage.DeleteFile(orderItemPhoto.Identifier);
                                orderItem.TransientFileStore.Delete(orderItemPhoto);
                            }

                            // DELETE condition 2:
                            // If the photo is queued (not yet uploaded)
                            // and marked for deletion, we should remove the
                            // queued task to upload it and remove it from the
                            // transient file store.
                            if (orderItemPhoto.IsQueued && orderItemPhoto.IsPendingDelete)
                            {
                                await SyncCompletedOrderItemPhotoDeletionWithUploadQueue(orderItemPhoto);
                            }

                            // DELETE condition 3:
                            // If the photo has already been uploaded to the server, then 
                            // we'll add the photo's file ID to a list of file IDs to delete,
                            // but will delete at the end of the loop
                            else if (orderItemPhoto.IsRemote && orderItemPhoto.IsPendingDelete)
                            {
                                photoFileIDsToDelete.Add(orderItemPhoto.Identifier);
                            }

                            // UPLOAD condition:
                            // If this photo marked should be uploaded
                            // we should upload it.
                            else if (!orderItemPhoto.IsPendingDelete && orderItemPhoto.IsLocal)
                            {
                                var uploadPhotoResponse = await Api.UploadOrderItemPhoto(orderItemPhoto);
                                LogFirebaseEvent("photoUploaded", new Dictionary<string, object>
                                {
                                    { "siteId", CurrentRoute.site_id },
                                    { "routeId", CurrentRoute._id },
                                    { "stopId", currentStop._id },
                                    { "stopName", currentStop.customerName },
                                    { "osName", osName },
                                });
                                if (!uploadPhotoResponse.IsQueued)
                                {
                                    if (!uploadPhotoResponse.ok)
                                    {
                                        await Application.Current.MainPage.DisplayAlert("Photo Upload Failed", uploadPhotoResponse.message, buttonText);
                                    }
                                }

                                // 🔁 Mark it as queued to avoid double upload
                                if (uploadPhotoResponse.IsQueued)
                                {
                                    orderItemPhoto.IsQueued = true;
                                }
                                else if (uploadPhotoResponse.ok)
                                {
                                    orderItemPhoto.IsRemote = true;
                                    orderItemPhoto.Identifier = uploadPhotoResponse.file_id;
                                }
                            }
                        }

                        // Delete any photos marked for deletion
                        if (photoFileIDsToDelete.Count > 0)
                        {
                            // Remote photos marked for deletion are removed in one call per order
                            // item, after that item's photos have all been checked.
                            var deletePhotoResponse = await Api.DeleteOrderItemPhotos(orderItem._id, photoFileIDsToDelete);
                            if (!deletePhotoResponse.IsQueued)
                            {
                                if (!deletePhotoResponse.ok)
                                {
                                    await Application.Current.MainPage.DisplayAlert("Photo Delete Failed", deletePhotoResponse.message, "OK");
                                }
                            }
                        }
                    }
                }

                if (!completeStopResponse.IsQueued)
                {
                    UpdateRouteIfDifferentVersion(completeStopResponse.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
                };
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Failed to Complete Stop", ex.Message, buttonText);
            }
        });
    }

    /// <summary>
    /// Pulls a photo's pending upload out of the Api queue. It removes the first queued upload
    /// whose local file name equals the photo's identifier. Api.Syncing is held false during the
    /// scan and set back to true on every way out.
    /// </summary>
    private static async Task SyncCompletedOrderItemPhotoDeletionWithUploadQueue(OrderItemPhoto orderItemPhoto)
    {
        try
        {
            MauiRouteApp.Api.Syncing = false;
            foreach (var req in Api.RequestQueue)
            {
                if (req is UploadOrderItemPhotoRequest existingPhotoRequest)
                {
                    if (existingPhotoRequest.LocalFileName == orderItemPhoto.Identifier)
                    {
                        await Api.RemoveRequestFromQueue(existingPhotoRequest);
                        MauiRouteApp.Api.Syncing = true;
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
        MauiRouteApp.Api.Syncing = true;
    }

    /// <summary>
    /// Drops the in-progress stop edit, saves the route and refreshes the details list if it is the
    /// current page.
    /// </summary>
    private static async void HandleStopDetailsFormCancel(object sender, EventArgs e)
    {
        CurrentRoute.SelectedStop = null;
        await PersistCurrentRoute();
        var routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
        if (routeDetailsForm != null)
        {
            routeDetailsForm.Update();
        }
    }

    /// <summary>
    /// Ends the route at home after confirmation. A route-version check runs first. If the server
    /// has a newer version, the refresh is scheduled and arrival is refused so new stops can be
    /// handled. Otherwise the route ends (a queued request counts as success), is marked finished
    /// and saved, tracking stops, and the driver is told and logged out without a second prompt.
    /// </summary>
    public static async Task ArriveAtHome()
    {
        var geolocationTracker = GeolocationTracker;
        string message = $"Please confirm that you've arrived at {"Home"}.";
        var confirm = await DisplayAlert(title: "Confirm Arrival", message: message, accept: "YES", cancel: "NO");

        if (!confirm) { return; }

        await LoadingOverlay.ShowUntilDone(async () =>
        {
            var routeVersionResponse = await Api.GetRouteVersion(CurrentRoute._id);
            if (!routeVersionResponse.ok)
            {
                var titleRV = "Failed To Check For Route Updates";
                var messageRV = routeVersionResponse.message;
                await Application.Current.MainPage.DisplayAlert(titleRV, messageRV, buttonText);
                return;
            }

            if (UpdateRouteIfDifferentVersion(routeVersionResponse.version, "Updates have been made to your route on the server. You will need to complete or cancel new stops before arriving at home."))
            {
                return;
            }

            var endRouteResponse = await Api.EndRoute(CurrentRoute._id, Utils.NowMilliseconds());

            if (!endRouteResponse.IsQueued)
            {
                if (!endRouteResponse.ok)
                {
                    var titleER = "Failed To End Route";
                    var messageER = endRouteResponse.message;
                    await Application.Current.MainPage.DisplayAlert(titleER, messageER, buttonText);
                    return;
                }
            }

            CurrentRoute.status = RouteStatus.finished;
            await PersistCurrentRoute();

            // The tracker is captured before the confirmation, so this stops the same instance
            // that was running when the method began.
            await geolocationTracker.StopListeningAsync();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Route Finished", "You will now be logged out.", buttonText);
                await Logout(false);
            });
        });
    }

    /// <summary>
    /// Records arrival at the route's current stop. After confirmation it marks every order item
    /// complete and clears the postponed flag, then sends the arrival. Once the arrival is accepted
    /// or queued, it logs analytics, stamps the arrival time, sets the payment to the COD total and
    /// opens the stop details.
    /// </summary>
    public static async Task ArriveAtStop()
    {
        Stop currentStop = CurrentRoute.CurrentStop;
        string message = $"Please confirm that you've arrived at {currentStop.customerName}.";
        var confirm = await DisplayAlert(title: "Confirm Arrival", message: message, accept: "YES", cancel: "NO");

        if (!confirm) { return; }
        var now = Utils.NowMilliseconds();

        foreach (var order in currentStop.orders)
        {
            foreach (var orderItem in order.orderItems)
            {
                orderItem.isComplete = true;
            }
        }
        if (currentStop.isPostponed) { currentStop.isPostponed = false; }
        var response = await LoadingOverlay.ShowUntilDone(async () =>
        {
            return await Api.ArriveStop(currentStop._id, now);
        });

        if (!response.IsQueued)
        {
            if (!response.ok)
            {
                var title = "Failed To Arrive At Stop";
                var errorMessage = response.message;
                await Application.Current.MainPage.DisplayAlert(title, errorMessage, buttonText);
                return;
            }
        }
        var os = DeviceInfo.Current.Platform.ToString();
        LogFirebaseEvent("arrivedAtStop", new Dictionary<string, object>
        {
            { "siteId", CurrentRoute.site_id },
            { "routeId", CurrentRoute._id },
            { "stopId", currentStop._id },
            { "stopName", currentStop.customerName },
            { "osName", os },
        });

        currentStop.actualArrivalTimestamp = now;
        currentStop.paymentAmount = currentStop.totalCODAmount;
        CurrentRoute.previousStop_id = currentStop._id;
        // The details form edits a clone, so the stop in the list changes only when
        // HandleSignatureFormComplete copies the clone back.
        CurrentRoute.SelectedStop = Utils.Clone(currentStop);

        await PersistCurrentRoute();
        await Shell.Current.GoToAsync(nameof(StopDetailsForm));

        if (!response.IsQueued)
        {
            UpdateRouteIfDifferentVersion(response.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
        }
    }

    /// <summary>
    /// The ending stop id means the driver is at home; any other id is a customer stop.
    /// </summary>
    public static async void HandleDestinationFormArrive(object sender, EventArgs e)
    {
        await (CurrentRoute.currentStop_id == Constants.endingStopID ? ArriveAtHome() : ArriveAtStop());
    }

    private async void HandleShowDetailsButtonClicked(object sender, EventArgs e)
    {
        try
        {
            System.Console.WriteLine("Navigating to RouteDetailsForm");
            await Shell.Current.GoToAsync(nameof(RouteDetailsForm));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Navigation error: " + ex.Message);
        }
    }

    /// <summary>
    /// Uncancels a stop selected in the details list. It clears the actual timestamps and the
    /// cancelled flag, then refreshes the list.
    /// </summary>
    private async void HandleDetailsFormUncancelStop(object sender, StopIdEventArgs e)
    {
        Stop stop = CurrentRoute.GetStopById(e.StopId);
        if (stop == null) { return; }
        var response = await LoadingOverlay.ShowUntilDone(async () =>
        {
            return await Api.UncancelStop(stop._id);
        });

        if (!response.IsQueued)
        {
            if (!response.ok)
            {
                var title = "Uncancel Stop Failed";
                var message = response.message;
                await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
            }
        }

        stop.ClearActualTimestamps();
        stop.isCanceled = false;
        var routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
        if (routeDetailsForm != null)
        {
            routeDetailsForm.Update();
        }

        if (!response.IsQueued)
        {
            UpdateRouteIfDifferentVersion(response.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
        }
    }

    /// <summary>
    /// Starts an edit by putting a clone of the chosen stop into SelectedStop.
    /// </summary>
    private async void HandleDetailsEditStop(object sender, StopIdEventArgs e)
    {
        CurrentRoute.SelectedStop = Utils.Clone(CurrentRoute.GetStopById(e.StopId));
    }

    /// <summary>
    /// Linear search of the current route's stops by id, returning null when none matches;
    /// CurrentRoute must be set.
    /// </summary>
    public Stop GetStopById(string id)
    {
        System.Console.WriteLine("GetStopById called with id: " + id);
        Stop stop = CurrentRoute.stops.FirstOrDefault(stop => stop._id == id);
        System.Console.WriteLine("Stop found: " + (stop != null ? "Yes" : "No"));
        return stop;
    }

    /// <summary>
    /// Departs toward a stop, or toward home when the ending id is passed. Home is refused while
    /// any stop is unfinished. After confirmation, a changed route version aborts the departure.
    /// Otherwise the method sends the departure, logs analytics, updates the route and stop
    /// timestamps, saves, and opens the destination form.
    /// </summary>
    public async Task HandleDetailsFormHeadToStop(object sender, RouteDetailsForm.StopIdEventArgs e)
    {
        Stop fromStop = CurrentRoute.PreviousStop;
        Stop toStop = CurrentRoute.GetStopById(e.StopId);
        string message = $"Please confirm that you'd like to continue to {toStop?.customerName ?? "Home"}.";
        System.Console.WriteLine("stop description:" + e.StopId);

        if (e.StopId == Constants.endingStopID && !CurrentRoute.AllStopsFinished)
        {
            await DisplayAlert("Unfinished Route",
                "You have stops to go back to. Mark them cancelled if you're unable to go to them today.",
                "OK", "Cancel");
            return;
        }
        var confirm = await DisplayAlert(title: "Confirm Departure", message: message, accept: "YES", cancel: "NO");

        if (!confirm) { return; }
        var now = Utils.NowMilliseconds();

        await LoadingOverlay.ShowUntilDone(async () =>
        {
            var routeVersionResponse = await Api.GetRouteVersion(CurrentRoute._id);
            if (!routeVersionResponse.ok)
            {
                await DisplayAlert("Failed To Check For Route Updates", routeVersionResponse.message, "OK", "Cancel");
                return;
            }

            if (UpdateRouteIfDifferentVersion(routeVersionResponse.version, "Updates have been made to your route on the server. Please review your updated list before heading to your next stop."))
            {
                return;
            }

            var siteId = CurrentRoute.site_id;
            var routeId = CurrentRoute._id;
            // A null previous stop means this is the first departure, so the starting-point id
            // stands in for the origin.
            var fromStopId = fromStop?._id ?? Constants.startingStopID;
            var toStopId = toStop?._id ?? Constants.endingStopID;
            var stopName = toStop?.customerName ?? "Home";
            var osName = DeviceInfo.Current.Platform.ToString();

            var response = await Api.HeadToStop(now, fromStop?._id ?? Constants.startingStopID,
                CurrentRoute._id, toStop?._id ?? Constants.endingStopID);

            if (!response.IsQueued)
            {
                if (!response.ok)
                {
                    string messageNotOK = response.message.Length > 0 ? response.message : "No message received";
                    await DisplayAlert("Failed To Depart Stop", messageNotOK, "OK", "Cancel");
                    return;
                }
            }

            // Analytics depend on both ends. A first departure to customer X logs routeStarted and
            // headedToStop. A trip from a customer to home logs only routeEnded. Going straight
            // from the start to home logs routeStarted and routeEnded.
            if (fromStopId == Constants.startingStopID)
            {
                LogFirebaseEvent("routeStarted", new Dictionary<string, object>
                {
                    { "siteId", siteId },
                    { "routeId", routeId },
                    { "stopId", toStopId },
                    { "osName", osName },
                });
            }

            if (toStopId == Constants.endingStopID)
            {
                LogFirebaseEvent("routeEnded", new Dictionary<string, object>
                {
                    { "siteId", siteId },
                    { "routeId", routeId },
                    { "stopId", fromStopId },
                    { "osName", osName },
                });
            }

            if (toStopId != Constants.endingStopID)
            {
                LogFirebaseEvent("headedToStop", new Dictionary<string, object>
                {
                    { "siteId", siteId },
                    { "routeId", routeId },
                    { "fromStopId", fromStopId },
                    { "toStopId", toStopId },
                    { "stopName", stopName },
                    { "osName", osName },
                });
            }

            // The route becomes started and points at the destination. The stop being left gets
            // its departure time, and the stop ahead gets its drive-start time and stops being
            // postponed.
            CurrentRoute.currentStop_id = e.StopId;
            CurrentRoute.actualStartTimestamp = now;
            CurrentRoute.status = RouteStatus.started;
            if (fromStop != null)
            {
                fromStop.actualDepartureTimestamp = now;
            }
            if (toStop != null)
            {
                toStop.actualDriveStartTimestamp = now;
                toStop.isPostponed = false;
            }

            await PersistCurrentRoute();
            await Shell.Current.GoToAsync(nameof(DestinationForm));
        });
        // Listening starts once the overlay work has finished, on every path past the
        // confirmation.
        await GeolocationTracker.StartListeningAsync();
    }

    /// <summary>
    /// Handles each location fix. It recenters the map at the current zoom and extends the driven
    /// trail, then turns the fix into at most one track point per ten seconds, skipping repeated
    /// slow fixes. Each point carries the current stop id and goes to Api, whose queue handler
    /// batches points by route.
    /// </summary>
    private static async void HandlePositionUpdate(GeolocationLocationChangedEventArgs e)
    {
        if (RouteMapOverlay != null)
        {
            await Utils.RunOnMainThread(() =>
            {
                var routeMap = RouteMapOverlay.RouteMap;
                var newLocation = new Microsoft.Maui.Devices.Sensors.Location(e.Location.Latitude, e.Location.Longitude);
                // Keeps the visible radius as it is; half a mile is used before the map has a
                // visible region.
                var mapSpan = MapSpan.FromCenterAndRadius(
                    newLocation,
                    routeMap.VisibleRegion?.Radius ?? Microsoft.Maui.Maps.Distance.FromMiles(0.5)
                );
                routeMap.MoveToRegion(mapSpan);

                if (CurrentRoute == null)
                {
                    return;
                }

                // The trail is capped at 100 points by dropping the oldest point, so it shows only
                // the most recent stretch driven.
                routeMap.RouteCoordinates.Add(newLocation);
                if (routeMap.RouteCoordinates.Count > 100)
                {
                    routeMap.RouteCoordinates.RemoveAt(0);
                }
            });
        }

        if (CurrentRoute == null) { return; }

        var accuracy = MauiRouteApp.Datatier.Fixed.Scale(e.Location.Accuracy.GetValueOrDefault());
        var altitude = MauiRouteApp.Datatier.Fixed.Scale(e.Location.Altitude.GetValueOrDefault());
        var bearing = MauiRouteApp.Datatier.Fixed.Scale(e.Location.Course.GetValueOrDefault());
        var speed = MauiRouteApp.Datatier.Fixed.Scale(e.Location.Speed.GetValueOrDefault());

        // The comparison uses the scaled speed. The first slow fix passes through and sets
        // stillStopped; further slow fixes return here until a faster fix clears it.
        if (speed < 0.5)
        {
            if (stillStopped) { return; /* skip creating track point */ }
            stillStopped = true;
        }
        else
        {
            stillStopped = false;
        }

        // Latitude and longitude are written with the invariant culture so the decimal separator
        // is always a period.
        TrackPoint newTrackPoint = new()
        {
            accuracy = accuracy,
            altitude = altitude,
            bearing = bearing,
            clientTimestamp = Utils.NowMilliseconds(),
            lat = e.Location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
            lng = e.Location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
            speed = speed
        };

        // For example, with points sent at 0 s and 4 s after that, the second fix is dropped. A
        // fix at 12 s is sent and becomes the new reference, because lastTrackPoint changes only
        // when a point is actually sent.
        if (lastTrackPoint != null && (newTrackPoint.clientTimestamp - lastTrackPoint.clientTimestamp) < 10000)
        {
            return;
        }

        lastTrackPoint = newTrackPoint;

        newTrackPoint.stop_id = CurrentRoute.currentStop_id;

        await Api.SubmitTrackPoints(CurrentRoute._id, [newTrackPoint]);
    }

    /// <summary>
    /// The last point actually sent, used for the ten-second throttle above.
    /// </summary>
    private static TrackPoint lastTrackPoint = null;

    /// <summary>
    /// Redraws the stop pins on the main thread. The driven trail is cleared only when asked; a
    /// route refresh passes false to keep it. Stops with blank coordinates are skipped. A
    /// coordinate that fails to parse sets a flag, so one warning is shown after all pins are
    /// placed.
    /// </summary>
    private static async Task UpdateRouteMap(bool clearPolylines = true)
    {
        if (RouteMapOverlay == null) { return; }

        bool failedToAddSomePins = false;
        await Utils.RunOnMainThread(() =>
        {
            if (clearPolylines)
            {
                RouteMapOverlay.RouteMap.RouteCoordinates.Clear();
            }
            RouteMapOverlay.RouteMap.Pins.Clear();

            if (CurrentRoute == null) { return; }
            foreach (Stop stop in CurrentRoute.stops)
            {
                string latitude = stop.customerAddress.lat;
                string longitude = stop.customerAddress.lng;

                if (!string.IsNullOrWhiteSpace(latitude) && !string.IsNullOrWhiteSpace(longitude))
                {
                    try
                    {
                        // double.Parse uses the current culture here, unlike the invariant-culture
                        // strings written for track points.
                        double lat = double.Parse(latitude);
                        double lng = double.Parse(longitude);

                        RouteMapOverlay.RouteMap.Pins.Add(new Pin
                        {
                            Type = Microsoft.Maui.Controls.Maps.PinType.Generic,
                            Location = new Microsoft.Maui.Devices.Sensors.Location(lat, lng),
                            Label = $"{stop.customerName} ({stop.sortOrder})",
                            Address = Formatters.FormatAddress(stop.customerAddress, false, Locales.GetCurrentLocaleCode())
                        });
                    }
                    catch
                    {
                        failedToAddSomePins = true;
                    }
                }
            }
        });

        if (failedToAddSomePins)
        {
            await Application.Current.MainPage.DisplayAlert(
                "Warning",
                "Failed to add one or more stops to the map.",
                buttonText);
        }
    }

    /// <summary>
    /// Reports how many requests are waiting in the queue, adding the last queued failure message
    /// if there is one. With 1 request the text says "change", with 3 it says "changes". With 0 the
    /// title reads "All Changes Synced" and the message text, including any error, is replaced.
    /// </summary>
    internal static async void HandleRequestBadgeClicked(object sender, EventArgs e)
    {
        var unsyncedChangesCount = Api.RequestQueue.Count;
        if (Console.IsVisible)
        {
            // While the console is visible, each queued command is also written to it.
            foreach (var request in MauiRouteApp.Api.RequestQueue)
            {
                Console.Log(request.command);
            }
        }
        var s = unsyncedChangesCount == 1 ? "" : "s";
        var message =
            $"You currently have {unsyncedChangesCount} unsynced change{s}.\n\n" +
            $"The change{s} will be synced once a WiFi or cell network connection has been established.";
        if (Api.FailedQueuedRequestErrorMessage != null)
        {
            message += "\n\nERROR: " + Api.FailedQueuedRequestErrorMessage;
        }
        var title = unsyncedChangesCount > 0 ? "Unsynced Changes" : "All Changes Synced";
        var alertMessage = unsyncedChangesCount > 0 ? message : "No changes to sync.";

        await Application.Current.MainPage.DisplayAlert(title, alertMessage, buttonText);
    }

    private static bool IsLoginForm(object form)
    {
        return form is LoginForm;
    }

    /// <summary>
    /// The map is shown only when a fresh location update succeeds; otherwise the driver is told to
    /// enable location.
    /// </summary>
    private static async void HandleShowMapButtonClicked(object sender, EventArgs e)
    {
        if (RouteMapOverlay == null) { return; }

        var success = await LoadingOverlay.ShowUntilDone(async () =>
        {
            return await GeolocationTracker.Update();
        });

        if (success)
        {
            RouteMapOverlay.IsVisible = true;
            return;
        }

        var title = "Location Update Failed";
        var message = "Failed to update location, please sure you have location enabled and that you've started your route.";

        await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
    }

    /// <summary>
    /// Builds the screen layout by code: a root grid and a content grid placed into MainPage when
    /// it is a ContentPage. It also registers a "colorui" console command, subscribes to Api
    /// events, and restores the server address, locale and driver from storage. If a route is
    /// stored and Api reports no connection, it resumes the route screen; otherwise it shows the
    /// login form. An exception is only logged.
    /// </summary>
    private static async void Init()
    {
        try
        {
            CrossStorage crossStorage = new CrossStorage();

            Console.AddCommand("colorui", async (args) =>
            {
                if (_rootGrid != null)
                {
                    _rootGrid.EachView(view =>
                    {
                        view.BackgroundColor = Utils.RandomColor();
                    });
                }
                else
                {
                    System.Console.WriteLine("_rootGrid is null");
                }
            });

            LoadingOverlay = new LoadingOverlay().FillAndExpand();
            LoadingOverlay.IsVisible = false;

            _alertDialog = new AlertDialog().FillAndExpand();

            MauiRouteApp.Api.IsProcessingQueueChanged += HandleApiIsProcessingQueueChanged;
            MauiRouteApp.Api.ProcessQueueRequest += HandleApiProcessQueueRequest;
            MauiRouteApp.Api.ProcessQueuedRequestCompleted += HandleApiProcessQueuedRequestCompleted;
            MauiRouteApp.Api.ProcessQueueChanged += HandleApiProcessQueueChanged;
            MauiRouteApp.Api.IsThrottlingRequestsChanged += HandleApiThrottlingRequestsChanged;

            _rootGrid = new Grid
            {
                Margin = Utils.OnPlatform(
                    ios: new Thickness(0, 20, 0, 0),   // Only iOS gets top spacing
                    fallback: new Thickness(0)         // No spacing for Android/Windows/etc.
                ),                
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = Vtils.RowDefinitions(GridLength.Star, GridLength.Auto, GridLength.Auto),
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
                IsClippedToBounds = true,
            };
            // Gives each view under the root grid a random background, the same thing the
            // "colorui" command does.
            if (_rootGrid != null)
            {
                _rootGrid.EachView(view =>
                {
                    view.BackgroundColor = Utils.RandomColor();
                });
            }

            // Two rows: a fixed 50-unit strip above a row that takes the rest of the height.
            _content = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star),
                RowDefinitions = Vtils.RowDefinitions(new GridLength(50), GridLength.Star),
            }.AbsoluteFill();

            var currentPage = _app.MainPage as ContentPage;
            if (currentPage != null)
            {
                currentPage.Content = _rootGrid.FillAndExpand();
            }
            else
            {
                System.Console.WriteLine("mainPage is null or not a ContentPage");
            }

            // Each read passes a fallback, so a stored value replaces the current setting and a
            // missing one keeps it.
            Api.ServerAddress = await crossStorage.Secure.GetObject<string>($"Api.ServerAddress", () => Api.ServerAddress);
            Locales.SetCurrentLocaleCode(await crossStorage.Secure.GetObject<string>($"LoginForm.LocaleCode", () => ""));
            CurrentDriver = await App.crossStorage.LocalMachine.GetObject<Driver>($"App.CurrentDriver", () => null);

            await LoadCurrentRoute();
            await LoadRequestQueue();
            if (CurrentRoute != null && !Api.IsConnected)
            {
                await ShowCurrentFormBasedOnRouteState();
            }
            else
            {
                await ShowContentPage(_loginForm);
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("Unhandled exception: " + e.Message);
        }
    }

    /// <summary>
    /// Reads the route saved by PersistCurrentRoute under the same key and deserializes it with the
    /// same RouteConverter. A missing or empty value leaves CurrentRoute unchanged. Otherwise the
    /// map is redrawn for the loaded route.
    /// </summary>
    public static async Task LoadCurrentRoute()
    {
        var json = await SecureStorage.Default.GetAsync($"App.CurrentRoute") ?? "";
        if (json.Length == 0) { return; }
        CurrentRoute = JsonConvert.DeserializeObject<Route>(json, new RouteConverter());
        await UpdateRouteMap();
    }

    /// <summary>
    /// Restores the saved Api queue. With nothing stored, the queue is left untouched. Otherwise
    /// the queue is cleared and the queue's own JSON format is tried first; if that throws, the
    /// fallback below rebuilds it item by item. Either success saves the queue again through
    /// HandleApiProcessQueueChanged.
    /// </summary>
    private static async Task LoadRequestQueue()
    {
        var requestQueueJson = await CrossStorage.LocalMachine.GetString("Api.RequestQueue", () => "");
        if (requestQueueJson.Length == 0) { return; }
        MauiRouteApp.Api.RequestQueue.Clear();

        try
        {
            MauiRouteApp.Api.RequestQueue.FromJson(requestQueueJson);
            await HandleApiProcessQueueChanged(MauiRouteApp.Api.RequestQueue);
            return;
        }
        catch (Exception ex)
        {
            // The json may have been written by Api before the priority queue and its
            // serialization were separated, so we'll try to marshal the json to 
            // a Request queue and transfer over the requests to Api.
        }

        // Fallback: each item carries its concrete type name in "__type", and priorities are
        // reassigned by command: uploads 200, track points 100, everything else (photo deletes
        // too) 0.
        try
        {
            foreach (var jItem in JArray.Parse(requestQueueJson))
            {
                var item = (JObject)jItem;
                var typeName = item.GetValue("__type").ToString();
                // Type.GetType resolves the stored name as written, so the request classes must
                // keep the names recorded in the saved JSON.
                Type type = Type.GetType(typeName);
                var requestToEnqueue = (Request)JsonConvert.DeserializeObject(item.ToString(), type);
                int priority = RequestPriority.Low; /* PRIORITY 0: ALL OTHER UPDATES */
                switch (requestToEnqueue.Command)
                {
                    case Command.submitTrackPoints:
                        priority = RequestPriority.Medium; /* PRIORITY 100: TRACK POINT UPDATES, TO BE BATCHED IF NEED BE !!IMPORTANT */
                        break;
                    case Command.uploadOrderItemPhoto: /* PRIORITY 200: FILE UPLOADS !!IMPORTANT */
                    case Command.uploadStopCompleteSignature: /* PRIORITY 200: FILE UPLOADS !!IMPORTANT */
                        priority = RequestPriority.High;
                        break;
                    default:
                        break;
                }
                MauiRouteApp.Api.RequestQueue.Enqueue(requestToEnqueue, priority);
            }
            await HandleApiProcessQueueChanged(MauiRouteApp.Api.RequestQueue);
            return;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Logs out, asking first unless confirm is false. It stops tracking, clears the driver and
    /// route in memory, clears the Api session token, empties the map and pops three pages.
    /// </summary>
    public static async Task Logout(bool confirm = true)
    {
        if (confirm && !await DisplayAlert("Confirm Logout", "Are you sure you'd like to log out?", "YES", "NO"))
            return;

        await GeolocationTracker.StopListeningAsync();
        _hasSeenSummaryForm = false;
        CurrentDriver = null;
        CurrentRoute = null;
        await Api.ClearSessionToken();
        await UpdateRouteMap();
        await Shell.Current.GoToAsync("../../..");
    }

    /// <summary>
    /// Postpones a stop after a YES confirmation and a required reason. The local changes, the save
    /// and the analytics event all happen before the response is checked. A live failure only adds
    /// an alert and skips the list refresh and version check.
    /// </summary>
    public static async Task PostponeStop(string stopId)
    {
        Stop stop = CurrentRoute.GetStopById(stopId);
        if (stop == null) { return; }

        var confirm = await Application.Current.MainPage.DisplayAlert("Confirm Stop Postpone", "Are you sure you'd like to postpone this stop until later today?", "YES", "NO");
        if (!confirm) { return; }

        // Positional arguments: title, message, accept, cancel, placeholder, a 200-character
        // limit, text keyboard, empty initial value.
        string reason = await Application.Current.MainPage.DisplayPromptAsync("Why are you postponing this stop?",
            "Required: please provide a reason for postponing this stop:", "Submit", "Cancel",
            "Enter your reason here", 200, Keyboard.Text, ""
        );
        var now = Utils.NowMilliseconds();

        if (string.IsNullOrEmpty(reason)) { return; }

        var response = await LoadingOverlay.ShowUntilDone(async () =>
        {
            return await Api.PostponeStop(stop._id, now, reason);
        });

        CurrentRoute.SelectedStop = null;
        stop.ClearActualTimestamps();
        stop.postponeReason = reason;
        stop.postponedTimestamp = now;
        stop.isPostponed = true;

        await PersistCurrentRoute();

        string os = DeviceInfo.Current.Platform.ToString();

        LogFirebaseEvent("postponedStop", new Dictionary<string, object>
        {
            { "siteId", CurrentRoute.site_id },
            { "routeId", CurrentRoute._id },
            { "stopId", stop._id },
            { "stopName", stop.customerName },
            { "osName", os },
        });

        if (!response.IsQueued)
        {
            if (!response.ok)
            {
                await Application.Current.MainPage.DisplayAlert("Postpone Stop Failed", response.message, "OK");
                return;
            }
        }

        RouteDetailsForm routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
        if (routeDetailsForm != null)
        {
            routeDetailsForm.Update();
        }

        if (!response.IsQueued)
        {
            UpdateRouteIfDifferentVersion(response.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
        }

    }

    /// <summary>
    /// Saves CurrentRoute as JSON in secure storage using RouteConverter, or removes the key when
    /// there is no route, so that LoadCurrentRoute finds nothing after the route is cleared.
    /// </summary>
    public static async Task PersistCurrentRoute()
    {
        if (CurrentRoute == null)
        {
            SecureStorage.Default.Remove($"App.CurrentRoute");
        }
        else
        {
            // Use the RouteConverter to serialize the CurrentRoute into JSON
            var json = JsonConvert.SerializeObject(CurrentRoute, Formatting.None, new RouteConverter());

            // Save the serialized JSON string to secure storage
            await SecureStorage.Default.SetAsync($"App.CurrentRoute", json);
        }
    }

    /// <summary>
    /// Returns true for every notification, so ProcessNotifications passes each one to every form.
    /// </summary>
    private static async Task<bool> ProcessNotification(Notification notification)
    {
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Takes one snapshot of the forms in the content grid, then passes each accepted notification
    /// to each of those forms in order.
    /// </summary>
    public static async Task ProcessNotifications(List<Notification> notifications)
    {
        var forms = _content.Children.OfType<Form>().ToList();
        foreach (Notification notification in notifications)
        {
            if (await ProcessNotification(notification))
            {
                foreach (Form form in forms)
                {
                    await form.ProcessNotification(notification);
                }
            }
        }
    }

    /// <summary>
    /// Serializes the queue with its own JSON format and stores it in Preferences under
    /// "Api.RequestQueue".
    /// </summary>
    private static async Task SaveRequestQueue()
    {
        string json = MauiRouteApp.Api.RequestQueue.ToJson();
        Preferences.Set("Api.RequestQueue", json);
    }

    /// <summary>
    /// Resumes a stored route in two steps. First, tracking starts if the route is under way, or
    /// still awaiting its start after the summary was seen. Then, on the main thread, a finished
    /// route triggers an alert and logout, and an unfinished completion gets SelectedStop back from
    /// the current stop. Finally any visible details list is refreshed.
    /// </summary>
    private static async Task ShowCurrentFormBasedOnRouteState()
    {
        var geolocationTracker = GeolocationTracker;
        // Start location tracking according to the route state
        switch (CurrentRoute.State)
        {
            case RouteState.started:
            case RouteState.awaitingArrival:
            case RouteState.awaitingCompletion:
                await geolocationTracker.StartListeningAsync();
                break;
            case RouteState.awaitingStart:
                if (_hasSeenSummaryForm)
                {
                    await geolocationTracker.StartListeningAsync();
                }
                break;
        }
        await Utils.RunOnMainThread(async () =>
        {
            switch (CurrentRoute.State)
            {
                case RouteState.awaitingStart:
                    break;
                case RouteState.awaitingCompletion:
                    if (CurrentRoute.SelectedStop == null) // incase we didn't complete the last stop
                    {
                        // Here SelectedStop is set to the current stop object itself, not a clone
                        // as in ArriveAtStop.
                        CurrentRoute.SelectedStop = CurrentRoute.CurrentStop;
                        await PersistCurrentRoute();
                    }
                    break;
                case RouteState.finished:
                    var title = "Route Already Finished";
                    var message = "Error: This route has already been completed.";
                    await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
                    await Logout(false);
                    break;
                case RouteState.awaitingArrival:
                    break;
            }
            var routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
            if (routeDetailsForm != null)
            {
                routeDetailsForm.Update();
            }
        });
    }

    /// <summary>
    /// Shows a page inside the content grid. The previous page is hidden and made transparent, the
    /// new one is made visible and added to the grid if missing, its Show runs, and it fades in. A
    /// null page or any error is only written to the console. Passing the page already shown does
    /// nothing.
    /// </summary>
    public static async Task ShowContentPage(ContentPage page)
    {
        try
        {
            Console.Log("Navigating to " + (page is null ? "null" : page.GetType().Name));
            if (page is null) { throw new Exception("No page was passed"); }

            if (page == _currentPage) { return; }

            ContentPage oldForm = _currentPage;

            _currentPage = page;

            if (oldForm != null)
            {
                oldForm.Opacity = 0;
                oldForm.IsVisible = false;
                Console.Log("Previous page " + oldForm.GetType().Name + " hidden");
            }

            _currentPage.Opacity = 1;
            _currentPage.IsVisible = true;
            Console.Log("New page " + _currentPage.GetType().Name + " set to visible and opaque");

            if (!_content.Children.Contains(_currentPage))
            {
                _content.Children.Add(_currentPage);
                _content.SetRow(_currentPage, 0);
                _content.SetColumn(_currentPage, 1);
                Console.Log("New page " + _currentPage.GetType().Name + " added to grid");
            }

            await page.Show();
            Console.Log("Page " + page.GetType().Name + " shown");

            await _currentPage.FadeTo(1, 250);
            Console.Log("Navigation to " + page.GetType().Name + " completed");
        }
        catch (Exception e)
        {
            Console.Log("Error navigating to page: " + e.Message);
        }
    }
    /// <summary>
    /// Delegates to CancelStop with the given stop id.
    /// </summary>
    public static async Task HandleCancelStopButtonClickedAsync(string stopId)
    {
        await CancelStop(stopId);
    }

    /// <summary>
    /// Postpones the route's current stop and then refreshes the RouteDetailsForm that directly
    /// contains the tapped button, if any. A missing route or current stop returns early, and
    /// exceptions are logged.
    /// </summary>
    public static async Task HandlePostponeStopButtonClickedAsync(object sender)
    {
        try
        {
            if (CurrentRoute == null)
            {
                System.Console.WriteLine("CurrentRoute is null, returning");
                return;
            }
            if (CurrentRoute.CurrentStop == null)
            {
                System.Console.WriteLine("CurrentStop is null, returning");
                return;
            }

            await PostponeStop(CurrentRoute.CurrentStop._id);

            RouteDetailsForm routeDetailsForm = ((sender as Button).Parent as RouteDetailsForm);
            if (routeDetailsForm != null)
            {
                routeDetailsForm.Update();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Exception in HandlePostponeStopButtonClickedAsync: " + ex.Message);
            System.Console.WriteLine("Stack Trace: " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Uncancels the route's current stop. A live failure shows an alert with a default text when
    /// the server gives no message, and returns before any local change. Otherwise the flags are
    /// cleared, the route is saved, the list is refreshed and the version is checked.
    /// </summary>
    public static async Task HandleUncancelStopButtonClickedAsync()
    {
        try
        {
            // Retrieve the current stop
            var stop = CurrentRoute.CurrentStop;
            if (stop == null)
            {
                return;
            }

            // Perform the uncancellation operation
            var response = await LoadingOverlay.ShowUntilDone(async () =>
            {
                return await Api.UncancelStop(stop._id);
            });

            if (!response.IsQueued)
            {
                if (!response.ok)
                {
                    var message = string.IsNullOrEmpty(response.message)
                        ? "An error occurred while uncanceling the stop."
                        : response.message;


                    await Application.Current.MainPage.DisplayAlert(
                        title: "Uncancel Stop Failed",
                        message: message,
                        cancel: buttonText
                    );
                    return;

                }
            }

            stop.ClearActualTimestamps();
            stop.isCanceled = false;
            await PersistCurrentRoute();

            // Optionally, refresh the UI if needed
            var routeDetailsForm = ((Shell)Application.Current.MainPage).CurrentPage as RouteDetailsForm;
            if (routeDetailsForm != null)
            {
                routeDetailsForm.Update();
            }

            if (!response.IsQueued)
            {
                UpdateRouteIfDifferentVersion(response.routeVersion, "Updates have been made to your route on the server. The screen will now update accordingly.");
            }
        }
        catch (Exception ex)
        {
            // Do nothing.
        }
    }

    /// <summary>
    /// Starts the location update for the current stop without awaiting it.
    /// </summary>
    public static async Task HandleUpdateSiteCustomerLatLngButtonClicked(object sender, EventArgs e)
    {
        UpdateSiteCustomerLatLng(CurrentRoute.CurrentStop._id);
    }

    /// <summary>
    /// Returns true when camera permission is already granted or granted on request. Otherwise it
    /// shows an alert and returns false.
    /// </summary>
    public static async Task<bool> GetCameraPermissions()
    {
        var status = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.Camera>();
        if (status == PermissionStatus.Granted)
        {
            return true;
        }

        status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.Camera>();
        if (status == PermissionStatus.Granted)
        {
            return true;
        }

        var title = "Permission Denied.";
        var message = "Unable to take photos.";

        await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
        return false;
    }

    /// <summary>
    /// Captures a photo through the IImageService from the container and returns its bytes. The
    /// photo is copied to a temporary file in the cache directory, read back in full, and the file
    /// deleted. It returns null when capture is unsupported, when no photo comes back, or after an
    /// error, which is shown as an alert.
    /// </summary>
    public static async Task<byte[]> TakePhoto()
    {
        if (!Microsoft.Maui.Media.MediaPicker.IsCaptureSupported)
        {
            await _app.MainPage.DisplayAlert("No Camera.", "No Camera Available.", "OK");
            return null;
        }

        FileResult photo = null;
        byte[] result = null;

        try
        {
            photo = await (App.GetService<IImageService>()).CapturePhotoAsync();

            if (photo != null)
            {
                string newFile = Path.Combine(FileSystem.Current.CacheDirectory, System.Guid.NewGuid().ToString());
                using (var stream = await photo.OpenReadAsync())
                using (var newStream = System.IO.File.OpenWrite(newFile))
                    await stream.CopyToAsync(newStream);
                result = System.IO.File.ReadAllBytes(newFile);
                System.IO.File.Delete(newFile);
            }
        }
        catch (Exception ex)
        {
            var title = "Failed To Take Photo";
            var message = ex.Message;
            await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
        }

        return result;
    }

    /// <summary>
    /// Returns false when there is no route or the server version matches. Otherwise it returns
    /// true at once, and on the main thread tells the driver, refetches the route, merges local
    /// photos into it, saves, re-applies the route state and redraws pins without clearing the
    /// trail. For example, local version 7 and server version 8 gives true, so the caller's
    /// departure or arrival is abandoned.
    /// </summary>
    private static bool UpdateRouteIfDifferentVersion(long routeVersion, string routeChangedMessage = "Updates have been made to your route on the server. The screen will now update accordingly.")
    {
        if (CurrentRoute == null) { return false; }
        if (routeVersion == CurrentRoute.version) { return false; }

        Device.BeginInvokeOnMainThread(async () =>
        {
            var title = "Updated Route";
            await Application.Current.MainPage.DisplayAlert(title, routeChangedMessage, buttonText);

            // The refetch passes the static Version, not AppInfo.VersionString as the login paths
            // do.
            var routeResponse = await Api.GetRouteForDriver(CurrentDriver._id, Version);
            if (!routeResponse.ok) { return; }

            CurrentRoute = MergeLocalRouteIntoRemoteRoute(routeResponse.route, CurrentRoute);
            await PersistCurrentRoute();
            await ShowCurrentFormBasedOnRouteState();
            await UpdateRouteMap(false);
        });
        return true;
    }

    /// <summary>
    /// Sends the device's current position as the customer site's coordinates, in invariant-culture
    /// strings, after confirmation. If no location can be read, a synthesized failed response takes
    /// the alert path. The route is then saved, though no route field changes here.
    /// </summary>
    private static async void UpdateSiteCustomerLatLng(string stopId)
    {
        Stop stop = App.CurrentRoute.GetStopById(stopId);
        if (stop == null) { return; }

        var confirm = await DisplayAlert("Confirm Updating of Customer Site Location", "Are you sure you'd like to update this customers site location?", "YES", "NO");
        if (!confirm) { return; }

        var response = await LoadingOverlay.ShowUntilDone(async () =>
        {
            // Get the current location using Geolocation API
            var location = await GeolocationTracker.GetLocationAsync();
            if (location == null)
            {
                // Handle the case where location is null, can't get the location
                return new UpdateSiteCustomerLatLngResponse
                {
                    IsQueued = false,
                    ok = false
                };
            }
            return await Api.UpdateSiteCustomerLatLng(stop.siteCustomer_id, location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture), location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
        });

        if (!response.IsQueued)
        {
            if (!response.ok)
            {
                var title = "Failed To Update Customer Sites Location";
                var message = response.message;
                await Application.Current.MainPage.DisplayAlert(title, message, buttonText);
                return;
            }
        }
        await PersistCurrentRoute();
    }

    /// <summary>
    /// Logs a Firebase analytics event with optional parameters.
    /// </summary>
    /// <param name="eventName">The event name (not null/empty).</param>
    /// <param name="parameters">Key/value parameters. Use consistent types (string/long/double/bool).</param>
    public static async void LogFirebaseEvent(string eventName, Dictionary<string, object> parameters)
    {
        // Waits until MauiProgram reports Firebase ready, so events raised at start-up are held
        // rather than lost. The method is async void, so callers continue at once; blank event
        // names are dropped only after the wait.
        await MauiProgram.FirebaseReadyTcs.Task;
        if (string.IsNullOrWhiteSpace(eventName))
            return;

        CrossFirebaseAnalytics.Current.LogEvent(eventName, parameters);
    }    
}
