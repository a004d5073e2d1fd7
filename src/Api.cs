/*
 * Sends all of the route app's server requests over HTTP and keeps a priority queue of requests
 * that could not be sent, replaying them from a background loop that the static constructor
 * starts. Public methods build a typed request, decide whether it may be queued, and pass it to
 * MakeJsonRequest or MakeFormRequest. Those methods check connectivity, attach either an Auth0
 * bearer token or the stored session token, post to the /request path and turn the reply into the
 * request's ResponseType through ProcessResponseMessage. Requests that cannot be sent, or that are
 * marked AlwaysQueue, go to the ProcessQueueRequest hook. The loop then peeks the queue, resends
 * its head through the same methods, and removes it only after ProcessQueuedRequestCompleted
 * returns without throwing. Before each send the loop checks four AsyncLock gates (sync, session
 * token, connectivity and fake disconnection), and while any is Locked it awaits that gate and
 * sends nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using MauiRouteApp.Authentication;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier.Messages;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MauiRouteApp
{
    /// <summary>
    /// The static constructor below runs on the first access to any member of Api, so the
    /// connectivity handler and the replay loop start at that moment.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// MakeJsonRequest and MakeFormRequest read this constant directly whenever App.UseAuth0 is
        /// false, not ServerAddress.
        /// </summary>
        public const string ProductionServerAddress = "https://dev.routeserver.example";
        /// <summary>
        /// Settable at run time, but in this class it only feeds RequestEndpoint and
        /// IsPointedAtProduction; the send paths do not read it.
        /// </summary>
        public static string ServerAddress { get; set; } = ProductionServerAddress;

        /// <summary>
        /// Backing fields for the change-notifying properties below; only the replay loop writes
        /// the processing and throttling flags.
        /// </summary>
        private static bool _isProcessingQueue;
        private static bool _isThrottlingRequests;
        private static bool _isFakeDisconnected;

        /// <summary>
        /// Host-supplied hooks invoked without null checks, so they must be set before any request
        /// is queued or replayed. ProcessQueuedRequestCompleted judges each replayed response:
        /// throwing keeps the request at the head of the queue, and returning lets the loop remove
        /// it.
        /// </summary>
        public static Func<Response, AsyncPriorityQueue<Request>, Task<bool>> ProcessQueuedRequestCompleted;
        /// <summary>
        /// Receives each request to be queued together with RequestQueue; Api itself never adds to
        /// the queue, so where the request lands is up to this hook.
        /// </summary>
        public static Func<Request, AsyncPriorityQueue<Request>, Task> ProcessQueueRequest;
        public static Func<AsyncPriorityQueue<Request>, Task> ProcessQueueChanged;
        /// <summary>
        /// Both change events are raised from the background replay loop, so handlers may run off
        /// the UI thread.
        /// </summary>
        public static Action<bool> IsThrottlingRequestsChanged;
        public static Action<bool> IsProcessingQueueChanged;

        /// <summary>
        /// SyncLock follows Syncing, SessionTokenObtainedLock follows whether a session token is
        /// set, ConnectionRegainedTaskLock follows connectivity events, and IsFakeDisconnectedLock
        /// follows IsFakeDisconnected.
        /// </summary>
        private static readonly AsyncLock SyncLock = new AsyncLock(false);
        private static readonly AsyncLock SessionTokenObtainedLock = new AsyncLock(true);
        private static readonly AsyncLock ConnectionRegainedTaskLock = new AsyncLock(false);
        private static readonly AsyncLock IsFakeDisconnectedLock = new AsyncLock(false);

        /// <summary>
        /// Starts empty and is replaced from secure storage by the loop's first step; it is copied
        /// into each non-Auth0 request.
        /// </summary>
        private static string _sessionToken = "";
        /// <summary>
        /// Public for inspection, but additions go through ProcessQueueRequest and removals through
        /// the loop or RemoveRequestFromQueue, each followed by ProcessQueueChanged.
        /// </summary>
        public static readonly AsyncPriorityQueue<Request> RequestQueue = new AsyncPriorityQueue<Request>(false);

        /// <summary>
        /// Message of the last exception thrown by ProcessQueuedRequestCompleted; reset to null
        /// once a replay is accepted.
        /// </summary>
        public static string FailedQueuedRequestErrorMessage { get; private set; } = null;

        /// <summary>
        /// Setting null or an empty string locks SessionTokenObtainedLock, which holds the replay
        /// loop until a non-empty token is set; Login and ClearSessionToken both go through this
        /// setter.
        /// </summary>
        public static string SessionToken
        {
            get => _sessionToken;
            set
            {
                _sessionToken = value;
                SessionTokenObtainedLock.Locked = string.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// Inverted view of SyncLock: assigning false locks it and pauses the replay loop at its
        /// next pass, and assigning true releases it.
        /// </summary>
        public static bool Syncing
        {
            get => !SyncLock.Locked;
            set => SyncLock.Locked = !value;
        }

        /// <summary>
        /// Built from ServerAddress, so it follows changes to that property; the send methods build
        /// their own URL.
        /// </summary>
        public static string RequestEndpoint => ServerAddress + "/request";
        /// <summary>
        /// True only for full internet access; local, constrained or unknown access all count as
        /// disconnected.
        /// </summary>
        public static bool IsConnected => Connectivity.NetworkAccess == NetworkAccess.Internet;
        public static bool IsPointedAtProduction => ServerAddress == ProductionServerAddress;

        /// <summary>
        /// Simulates being offline: while true, new requests take the no-network path in
        /// QueueIfNotConnected and the replay loop is held at IsFakeDisconnectedLock.
        /// </summary>
        public static bool IsFakeDisconnected
        {
            get => _isFakeDisconnected;
            set
            {
                _isFakeDisconnected = value;
                IsFakeDisconnectedLock.Locked = value;
            }
        }

        /// <summary>
        /// Raises IsProcessingQueueChanged only when the value actually changes, so the loop can
        /// assign it on every pass without repeating notifications.
        /// </summary>
        private static bool IsProcessingQueue
        {
            get => _isProcessingQueue;
            set
            {
                if (_isProcessingQueue == value)
                    return;

                _isProcessingQueue = value;
                IsProcessingQueueChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Same change-only notification; while true, the loop waits 15000 ms between attempts
        /// instead of 100 ms.
        /// </summary>
        private static bool IsThrottlingRequests
        {
            get => _isThrottlingRequests;
            set
            {
                if (_isThrottlingRequests == value)
                    return;

                _isThrottlingRequests = value;
                IsThrottlingRequestsChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Registers for connectivity changes and starts the replay loop on a long-running task;
        /// the loop has no exit condition and no cancellation token.
        /// </summary>
        static Api()
        {
            // Seeds the connectivity gate from the current state, because ConnectivityChanged only
            // reports later changes.
            ConnectionRegainedTaskLock.Locked = !IsConnected;
            Connectivity.Current.ConnectivityChanged += HandleConnectivityChanged;

            // Counts consecutive replays whose completion hook threw; only the loop reads or
            // resets it.
            int subsequentFailedRequestCount = 0;
            Task.Factory.StartNew(async () =>
            {
                // Restores the token saved by Login; a missing or unreadable entry yields an empty
                // string, which keeps the session-token gate locked.
                SessionToken = await GetSecureStorageValueAsync("Api.SessionToken", () => "");

                // With Auth0 the session token is not sent, so this gate is opened whatever was
                // loaded; a later empty SessionToken locks it again.
                if (App.UseAuth0)
                    SessionTokenObtainedLock.Locked = false;

                // Each pass waits on every locked gate in turn, then sleeps, peeks the queue head
                // and re-checks all gates, since any of them may have locked again during the
                // wait.
                while (true)
                {
                    if (SyncLock.Locked)
                    {
                        IsProcessingQueue = false;
                        await SyncLock.Task;
                    }

                    if (SessionTokenObtainedLock.Locked)
                    {
                        IsProcessingQueue = false;
                        await SessionTokenObtainedLock.Task;
                    }

                    if (ConnectionRegainedTaskLock.Locked)
                    {
                        IsProcessingQueue = false;
                        await ConnectionRegainedTaskLock.Task;
                    }

                    if (IsFakeDisconnectedLock.Locked)
                    {
                        IsProcessingQueue = false;
                        await IsFakeDisconnectedLock.Task;
                    }

                    // Reports idle before the pause when nothing is queued or while throttled.
                    if (RequestQueue.Count == 0 || IsThrottlingRequests)
                        IsProcessingQueue = false;

                    // Example: after six consecutive rejected replays the counter reaches 6, which
                    // is greater than 5, so throttling turns on and each retry waits 15000 ms
                    // instead of 100 ms until one is accepted.
                    await Task.Delay(IsThrottlingRequests ? 15000 : 100);
                    // Peek leaves the request in the queue, so a replay that is rejected is sent
                    // again on a later pass.
                    Request request = await RequestQueue.Peek();

                    if (SyncLock.Locked || SessionTokenObtainedLock.Locked || ConnectionRegainedTaskLock.Locked || IsFakeDisconnectedLock.Locked)
                        continue;

                    IsProcessingQueue = true;

                    // The request goes back through the same Make*Request path as a live call.
                    // Replayed requests go with the default options, not the Queue flag of the
                    // original call.
                    Response response = request is FormRequest formRequest
                        ? await MakeFormRequest(formRequest)
                        : await MakeJsonRequest(request);

                    // The send methods turn their own exceptions into failed responses, so whether
                    // a replay counts as done is decided by this hook alone.
                    try
                    {
                        await ProcessQueuedRequestCompleted(response, RequestQueue);
                    }
                    catch (Exception ex)
                    {
                        FailedQueuedRequestErrorMessage = ex.Message;

                        // Pre-increment: the sixth consecutive failure is the first to enable
                        // throttling.
                        if (++subsequentFailedRequestCount > 5)
                            IsThrottlingRequests = true;

                        continue;
                    }

                    // Any accepted replay ends the failure streak, clears the stored error and
                    // turns throttling off.
                    subsequentFailedRequestCount = 0;

                    FailedQueuedRequestErrorMessage = null;
                    IsThrottlingRequests = false;

                    // Removes the same object that was peeked and sent.
                    RequestQueue.Remove(request);
                    await ProcessQueueChanged(RequestQueue);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs on every connectivity event: losing full internet locks the gate and regaining it
        /// unlocks it.
        /// </summary>
        private static void HandleConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            ConnectionRegainedTaskLock.Locked = e.NetworkAccess != NetworkAccess.Internet;
        }

        /// <summary>
        /// Returns the stored value, or calls defaultValue when the key is absent or SecureStorage
        /// throws, so callers never see an exception from the read.
        /// </summary>
        private static async Task<string> GetSecureStorageValueAsync(string key, Func<string> defaultValue)
        {
            try
            {
                return await SecureStorage.Default.GetAsync(key) ?? defaultValue();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving {key} from SecureStorage: {ex.Message}");
                return defaultValue();
            }
        }

        /// <summary>
        /// The caller's clientTimestamp is sent as given, so a request replayed later still carries
        /// the time the caller supplied.
        /// </summary>
        public static async Task<ArriveStopResponse> ArriveStop(string stopId, long clientTimestamp)
        {
            ArriveStopRequest request = new()
            {
                clientTimestamp = clientTimestamp,
                stop_id = stopId
            };

            // Queue = true means that if there is no network (or fake disconnection is on), or the
            // server cannot be reached, the request is kept for background replay. The caller then
            // gets a response with IsQueued set and ok false.
            RequestOptions options = new()
            {
                Queue = true
            };

            // The cast relies on MakeJsonRequest creating every response, on success or failure,
            // as the request's ResponseType.
            return (ArriveStopResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<CancelStopResponse> CancelStop(string stopId, long clientTimestamp, string cancelReason)
        {
            CancelStopRequest request = new()
            {
                cancelReason = cancelReason,
                clientTimestamp = clientTimestamp,
                stop_id = stopId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (CancelStopResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<CompleteStopResponse> CompleteStop(long clientTimestamp, List<string> completedOrderItemIds, string notes, long paymentAmount, PaymentKind paymentKind, string paymentReferenceNumber, string signatureName, string stopId)
        {
            CompleteStopRequest request = new()
            {
                clientTimestamp = clientTimestamp,
                completedOrderItem_ids = completedOrderItemIds,
                notes = notes,
                paymentAmount = paymentAmount,
                paymentKind = paymentKind,
                paymentReferenceNumber = paymentReferenceNumber,
                signatureName = signatureName,
                stop_id = stopId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (CompleteStopResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<DeleteOrderItemPhotosResponse> DeleteOrderItemPhotos(string orderItemId, List<string> photoFileIds)
        {
            DeleteOrderItemPhotosRequest request = new()
            {
                orderItem_id = orderItemId,
                photoFile_ids = photoFileIds
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (DeleteOrderItemPhotosResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<EndRouteResponse> EndRoute(string routeId, long clientTimestamp)
        {
            EndRouteRequest request = new()
            {
                clientTimestamp = clientTimestamp,
                route_id = routeId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (EndRouteResponse)await MakeJsonRequest(request, options);
        }

        /// <summary>
        /// Read-only lookups pass null options, which MakeJsonRequest replaces with
        /// RequestOptions.DefaultRequestOptions.
        /// </summary>
        public static async Task<GetRouteResponse> GetRoute(string routeId)
        {
            GetRouteRequest request = new()
            {
                route_id = routeId
            };

            RequestOptions options = null;

            return (GetRouteResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<GetRouteVersionResponse> GetRouteVersion(string routeId)
        {
            GetRouteVersionRequest request = new()
            {
                route_id = routeId
            };

            RequestOptions options = null;

            return (GetRouteVersionResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<GetRouteForDriverResponse> GetRouteForDriver(string driverId, string mobileVersion)
        {
            GetRouteForDriverRequest request = new()
            {
                driver_id = driverId,
                mobileVersion = mobileVersion
            };

            RequestOptions options = null;

            return (GetRouteForDriverResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<GetRouteForDriverArrayResponse> GetRouteForDriverAsArray(string driverId, string mobileVersion)
        {
            GetRouteForDriverArrayRequest request = new()
            {
                driver_id = driverId,
                mobileVersion = mobileVersion
            };

            RequestOptions options = null;

            return (GetRouteForDriverArrayResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<GetSystemSettingsResponse> GetSystemSettings()
        {
            GetSystemSettingsRequest request = new();

            RequestOptions options = null;

            return (GetSystemSettingsResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<HeadToStopResponse> HeadToStop(long clientTimestamp, string fromStopId, string routeId, string toStopId)
        {
            HeadToStopRequest request = new()
            {
                clientTimestamp = clientTimestamp,
                fromStop_id = fromStopId,
                route_id = routeId,
                toStop_id = toStopId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (HeadToStopResponse)await MakeJsonRequest(request, options);
        }

        /// <summary>
        /// Sends the credentials with default options and, once every check passes, persists and
        /// installs the session token, which unlocks the replay loop's session gate.
        /// </summary>
        public static async Task<SignInDriverResponse> Login(string username, string password)
        {
            Console.WriteLine("Starting api login process...");
            SignInDriverResponse response;
            try
            {
                Console.WriteLine("Login request - Username: " + username);

                var res = await MakeJsonRequest(new SignInDriverRequest { userName = username, password = password });
                if (res == null)
                {
                    Console.WriteLine("Login failed: response is null or not of type SignInDriverResponse");
                    return new SignInDriverResponse { ok = false, message = "response is null or not of type SignInDriverResponse" };
                }
                response = res as SignInDriverResponse;

                if (response == null)
                {
                    Console.WriteLine("Login failed: response is null or not of type SignInDriverResponse");
                    return new SignInDriverResponse { ok = false, message = "Response is null or not of type SignInDriverResponse" };
                }

                // The driver check comes before the ok check, so any response without a driver,
                // including a failed network response, comes back with the message Driver is null
                // instead of its own message.
                if (response.driver == null)
                {
                    Console.WriteLine("Login failed: driver is null");
                    return new SignInDriverResponse { ok = false, message = "Driver is null" };
                }

                if (response.ok == false)
                {
                    Console.WriteLine("wrong un/pw");
                    return response;
                }

                if (response.sessionToken == null)
                {
                    Console.WriteLine("response.sessionToken is null");
                    return new SignInDriverResponse { ok = false, message = "Session token is null" };
                }

                // The token is written under the same key the static constructor reads, so it is
                // restored the next time the class starts.
                await SecureStorage.Default.SetAsync("Api.SessionToken", response.sessionToken);

                // Assigning the property rather than the field is what unlocks
                // SessionTokenObtainedLock.
                SessionToken = response.sessionToken;

                Console.WriteLine("Driver ID: " + response.driver._id);
                Console.WriteLine("Driver Name: " + response.driver.firstName + " " + response.driver.lastName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in Login: " + ex.Message);
                Console.WriteLine("Stack Trace: " + ex.StackTrace);
                return new SignInDriverResponse { ok = false, message = ex.Message };
            }
            return response;
        }

        public static async Task<StartRouteResponse> StartRoute(string routeId, long clientTimestamp)
        {
            StartRouteRequest request = new()
            {
                route_id = routeId,
                clientTimestamp = clientTimestamp
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (StartRouteResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<SubmitTrackPointsResponse> SubmitTrackPoints(string routeId, List<TrackPoint> trackPoints)
        {
            SubmitTrackPointsRequest request = new()
            {
                route_id = routeId,
                trackPoints = trackPoints
            };

            // AlwaysQueue means a connected call never posts directly: it is queued and answered
            // at once with ok true, leaving the send to the replay loop. When offline, the
            // no-network check runs first and answers ok false, still queued.
            RequestOptions options = new()
            {
                Queue = true,
                AlwaysQueue = true
            };

            return (SubmitTrackPointsResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<PostponeStopResponse> PostponeStop(string stopId, long postponedTimestamp, string postponeReason)
        {
            PostponeStopRequest request = new()
            {
                postponedTimestamp = postponedTimestamp,
                postponeReason = postponeReason,
                stop_id = stopId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (PostponeStopResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<UncancelStopResponse> UncancelStop(string stopId)
        {
            UncancelStopRequest request = new()
            {
                stop_id = stopId
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (UncancelStopResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<UpdateSiteCustomerLatLngResponse> UpdateSiteCustomerLatLng(string siteCustomerId, string lat, string lng)
        {
            UpdateSiteCustomerLatLngRequest request = new()
            {
                siteCustomer_id = siteCustomerId,
                lat = lat,
                lng = lng
            };

            RequestOptions options = new()
            {
                Queue = true
            };
            return (UpdateSiteCustomerLatLngResponse)await MakeJsonRequest(request, options);
        }

        public static async Task<UploadOrderItemPhotoResponse> UploadOrderItemPhoto(OrderItemPhoto orderItemPhoto)
        {
            // The photo's Identifier serves as the local file name, the upload file name and
            // FilePath; MakeFormRequest loads it from the app data directory by FileName and
            // deletes it after a successful upload.
            UploadOrderItemPhotoRequest request = new()
            {
                LocalFileName = orderItemPhoto.Identifier,
                orderItem_id = orderItemPhoto.OrderItemId,
                orderItemPhotoData = new() { FileName = orderItemPhoto.Identifier, FilePath = orderItemPhoto.Identifier }
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (UploadOrderItemPhotoResponse)await MakeFormRequest(request, options);
        }

        /// <summary>
        /// localFileName must name a file in the app data directory, because MakeFormRequest looks
        /// for it there.
        /// </summary>
        public static async Task<UploadStopCompleteSignatureResponse> UploadStopCompleteSignature(string stopId, string localFileName)
        {
            UploadStopCompleteSignatureRequest request = new()
            {
                stop_id = stopId,
                signatureData = new() { FileName = localFileName, FilePath = localFileName }
            };

            RequestOptions options = new()
            {
                Queue = true
            };

            return (UploadStopCompleteSignatureResponse)await MakeFormRequest(request, options);
        }

        /// <summary>
        /// The hook receives the request before the change notification fires, so listeners see the
        /// queue after the insertion.
        /// </summary>
        private static async Task EnqueueRequest(Request request)
        {
            await ProcessQueueRequest(request, RequestQueue);
            await ProcessQueueChanged(RequestQueue);
        }

        /// <summary>
        /// Builds a failed response flagged as a network error without queueing; it is also used
        /// for the fake-disconnect case and for unexpected exceptions.
        /// </summary>
        private static Response HandleMakeRequestException(Exception e, Request request)
        {
            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = false;
            response.message = e.Message;
            response.IsNetworkError = true;
            return response;
        }

        /// <summary>
        /// Same shape with IsNetworkError false, for failures on the device such as a missing
        /// upload file.
        /// </summary>
        private static Response HandleMakeRequestLocalException(Exception e, Request request)
        {
            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = false;
            response.message = e.Message;
            response.IsNetworkError = false;
            return response;
        }

        /// <summary>
        /// Only a failure to reach the server (WebException, HttpRequestException, or a timeout's
        /// TaskCanceledException) can lead to queueing here. Other exceptions return a plain
        /// failure without queueing.
        /// </summary>
        private static async Task<Response> HandleMakeRequestWebException(Exception e, Request request, bool queueIfNoNetwork)
        {
            // Unlike the two pre-send queueing paths, this path leaves QueuedTimestamp as it was.
            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = false;
            response.message = e.Message;
            response.IsNetworkError = true;
            if (queueIfNoNetwork)
            {
                response.IsQueued = true;
                request.IsQueued = true;
                await EnqueueRequest(request);
            }
            return response;
        }

        /// <summary>
        /// Resolves fileName under the app data directory and returns null, not an exception, when
        /// no such file exists.
        /// </summary>
        private static async Task<byte[]> LoadFileAsync(string fileName)
        {
            string fullPath = Path.Combine(FileSystem.AppDataDirectory, fileName);
            if (System.IO.File.Exists(fullPath))
            {
                return await System.IO.File.ReadAllBytesAsync(fullPath);
            }
            return null;
        }

        /// <summary>
        /// Posts a multipart form in which serialized properties become text parts and every
        /// FormRequestFile field becomes a file part. The checks before the try run in a fixed
        /// order: offline queueing, then AlwaysQueue, then fake disconnection.
        /// </summary>
        private static async Task<Response> MakeFormRequest(FormRequest request, RequestOptions requestOptions = null)
        {
            if (requestOptions == null)
                requestOptions = RequestOptions.DefaultRequestOptions;

            var queueResponse = await QueueIfNotConnected(request, requestOptions.Queue);
            if (queueResponse != null)
                return queueResponse;

            if (requestOptions.AlwaysQueue)
                return await QueueIfAlwaysQueue(request);

            // Answers with a network-error failure and never queues.
            if (IsFakeDisconnected)
                return HandleMakeRequestException(new Exception("Fake Disconnected Enabled"), request);

            try
            {
                // Timeout is RequestOptions.Timeout in milliseconds; expiry surfaces as
                // TaskCanceledException and is handled the same way as an unreachable server.
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(requestOptions.Timeout) })
                {
                    // The gateway is used only with Auth0; otherwise the production constant is
                    // used, whatever ServerAddress holds.
                    string serverBaseAddress = App.UseAuth0 ? GatewayService.GatewayAddress : ProductionServerAddress;
                    var requestUrl = serverBaseAddress + "/request";

                    if (App.UseAuth0)
                    {
                        var accessToken = await Auth.Client.GetValidAccessTokenAsync();
                        httpClient.SetBearerToken(accessToken);
                    }
                    else
                    {
                        // Set before the properties are read below, so the token is sent as a form
                        // field unless it is marked with JsonRequestIgnoreAttribute.
                        request.sessionToken = _sessionToken;
                    }

                    // A random suffix makes it unlikely that the boundary text appears inside a
                    // part.
                    var requestContent = new MultipartFormDataContent("HttpClientBoundary" + Utils.RandomString(16u));
                    var props = JObject.FromObject(request);

                    foreach (var prop in props)
                    {
                        // Each JSON property without JsonRequestIgnoreAttribute becomes a string
                        // part named after the property; nested objects are sent as their JSON
                        // text.
                        if (!Utils.HasAttribute(request, prop.Key, typeof(JsonRequestIgnoreAttribute)))
                            requestContent.Add(new StringContent(prop.Value.ToString()), prop.Key);
                    }

                    // Runtime fields include non-public ones, so file fields are found whatever
                    // their visibility.
                    var fields = request.GetType().GetRuntimeFields();

                    foreach (var field in fields)
                    {
                        var value = field.GetValue(request);
                        if (value is FormRequestFile file)
                        {
                            var fileData = await LoadFileAsync(file.FileName);
                            // A missing file throws LocalException, which the catch below turns
                            // into a non-network failure that is never queued.
                            if (fileData == null)
                                throw new LocalException("Failed to load file from local storage");

                            // The part name is file.FieldName when set, otherwise the field's own
                            // name; FileName is sent as the part's file name.
                            requestContent.Add(new StreamContent(new MemoryStream(fileData)), file.FieldName ?? field.Name, file.FileName);
                        }
                    }

                    var responseMessage = await httpClient.PostAsync(requestUrl, requestContent);
                    var response = await ProcessResponseMessage(request, responseMessage);

                    // On a failed response the local files are kept, so a later attempt can send
                    // them again.
                    if (!response.ok)
                        return response;

                    // Files are deleted through App.CrossStorage only after an ok response.
                    foreach (var field in fields)
                    {
                        if (field.GetValue(request) is FormRequestFile file)
                            App.CrossStorage.DeleteFile(file.FileName);
                    }

                    return response;
                }
            }
            catch (Exception e) when (e is WebException || e is HttpRequestException || e is TaskCanceledException)
            {
                return await HandleMakeRequestWebException(e, request, requestOptions.Queue);
            }
            catch (LocalException e)
            {
                return HandleMakeRequestLocalException(e, request);
            }
            catch (Exception e)
            {
                return HandleMakeRequestException(e, request);
            }
        }

        /// <summary>
        /// Sends the request as a JSON body. It runs the same pre-send checks as MakeFormRequest,
        /// and the same three catch blocks choose between queueing, a local failure and a plain
        /// network failure.
        /// </summary>
        private static async Task<Response> MakeJsonRequest(Request request, RequestOptions requestOptions = null)
        {
            if (requestOptions == null)
                requestOptions = RequestOptions.DefaultRequestOptions;

            var queueResponse = await QueueIfNotConnected(request, requestOptions.Queue);
            if (queueResponse != null)
                return queueResponse;

            if (requestOptions.AlwaysQueue)
                return await QueueIfAlwaysQueue(request);

            if (IsFakeDisconnected)
                return HandleMakeRequestException(new Exception("Fake Disconnected Enabled"), request);

            try
            {
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(requestOptions.Timeout) })
                {
                    // Auth0 flows: use driver gateway and Auth0 access token.
                    // Other flows: directly hit the production server and use session token passed in the request body.
                    string serverBaseAddress = App.UseAuth0 ? GatewayService.GatewayAddress : ProductionServerAddress;
                    var requestUrl = serverBaseAddress + "/request";

                    if (!App.UseAuth0)
                    {
                        // Only non-Auth0 requests carry the session token in the body.
                        request.sessionToken = _sessionToken;
                    }

                    var requestString = JsonConvert.SerializeObject(request, Formatting.None, new RequestConverter());

                    HttpResponseMessage responseMessage;

                    if (App.UseAuth0)
                    {
                        var accessToken = await Auth.Client.GetValidAccessTokenAsync();
                        // Example: a 401 with a WWW-Authenticate header triggers one refresh and
                        // one resend. A 401 without that header, or a second 401, goes straight to
                        // ProcessResponseMessage and becomes a failure with the body as its
                        // message.
                        responseMessage = await PostWithBearerAsync(httpClient, requestUrl, requestString, accessToken);

                        // If the server reports token expiration, refresh once and retry.
                        if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
                            responseMessage.Headers.WwwAuthenticate.Count > 0)
                        {
                            Console.WriteLine("API returned 401 with WWW-Authenticate; refreshing token and retrying once");
                            await Auth.Client.RefreshTokenAsync();
                            // After the refresh, the token is read from CrossStorage's secure
                            // store under the key accessToken instead of calling
                            // GetValidAccessTokenAsync again.
                            accessToken = await App.CrossStorage.Secure.GetObject<string>("accessToken", () => "");
                            responseMessage = await PostWithBearerAsync(httpClient, requestUrl, requestString, accessToken);
                        }
                    }
                    else
                    {
                        var httpContent = new StringContent(requestString);
                        httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        responseMessage = await httpClient.PostAsync(requestUrl, httpContent);
                    }

                    // This reads the body for logging. ProcessResponseMessage reads the content
                    // again to build the response. A sign-in answer carries the session token, so
                    // its body stays out of the log.
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();
                    Console.WriteLine("Raw API response: " + (request is SignInDriverRequest ? "(sign-in answer withheld)" : responseContent));

                    return await ProcessResponseMessage(request, responseMessage);
                }
            }
            catch (Exception e) when (e is WebException || e is HttpRequestException || e is TaskCanceledException)
            {
                return await HandleMakeRequestWebException(e, request, requestOptions.Queue);
            }
            catch (LocalException e)
            {
                return HandleMakeRequestLocalException(e, request);
            }
            catch (Exception e)
            {
                return HandleMakeRequestException(e, request);
            }
        }

        /// <summary>
        /// Sets the bearer header on the given client before each post, so the retry in
        /// MakeJsonRequest replaces the earlier token instead of adding a second one.
        /// </summary>
        private static async Task<HttpResponseMessage> PostWithBearerAsync(
            HttpClient httpClient,
            string url,
            string requestString,
            string accessToken)
        {
            httpClient.SetBearerToken(accessToken);
            var httpContent = new StringContent(requestString);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return await httpClient.PostAsync(url, httpContent);
        }

        /// <summary>
        /// Marks failures that happen on the device. Its catch comes after the network filter and
        /// before the general catch, so these failures are never queued.
        /// </summary>
        private class LocalException : Exception
        {
            public LocalException(string message) : base(message) { }
        }

        /// <summary>
        /// Queues without trying to send and answers ok true at once, so the caller treats the call
        /// as accepted; the actual outcome is judged only when the replay loop sends it.
        /// </summary>
        private static async Task<Response> QueueIfAlwaysQueue(Request request)
        {
            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = true;

            request.QueuedTimestamp = Utils.NowMilliseconds();
            request.IsQueued = true;

            response.IsQueued = true;
            await EnqueueRequest(request);

            return response;
        }

        /// <summary>
        /// Returns null when sending may go ahead; otherwise it returns a failed network-error
        /// response, queued only when queueIfNoNetwork is true. Fake disconnection counts as having
        /// no network here.
        /// </summary>
        private static async Task<Response> QueueIfNotConnected(Request request, bool queueIfNoNetwork)
        {
            if (IsConnected && !IsFakeDisconnected)
                return null;

            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.Request = request;
            response.ok = false;
            response.message = "Unable to connect to remote host, please check your internet connection.";
            response.IsNetworkError = true;

            if (!queueIfNoNetwork)
                return response;

            // Records when the request entered the queue, taken from Utils.NowMilliseconds.
            request.QueuedTimestamp = Utils.NowMilliseconds();
            request.IsQueued = true;

            response.IsQueued = true;
            await EnqueueRequest(request);

            return response;
        }

        /// <summary>
        /// Turns any HTTP reply into the request's ResponseType. Only status 200 is parsed as JSON,
        /// so ok and message come from the body and a 200 can still carry ok false. Every other
        /// status gives ok false with the raw body as message and IsNetworkError left at its
        /// default.
        /// </summary>
        private static async Task<Response> ProcessResponseMessage(Request request, HttpResponseMessage responseMessage)
        {
            string responseContent;
            using (var stream = await responseMessage.Content.ReadAsStreamAsync())
            using (StreamReader reader = new StreamReader(stream))
                responseContent = await reader.ReadToEndAsync();

            // Any reply from the server, whatever its status, marks the request as no longer
            // queued.
            request.IsQueued = false;
            Response response;

            if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A body that deserializes to null leaves response null, so the next line throws;
                // the caller's general catch then turns that into a network-error failure.
                response = (Response)await Task.Factory.StartNew(() => JsonConvert.DeserializeObject(responseContent, request.ResponseType));
                response.Request = request;
            }
            else
            {
                response = (Response)Activator.CreateInstance(request.ResponseType);
                response.Request = request;
                response.ok = false;
                response.message = responseContent;
            }

            return response;
        }

        /// <summary>
        /// Removes the stored token and sets SessionToken to null, which locks the session gate and
        /// holds replay until a non-empty SessionToken is set again, whether or not Auth0 is in
        /// use.
        /// </summary>
        public static async Task ClearSessionToken()
        {
            SecureStorage.Default.Remove("Api.SessionToken");
            SessionToken = null;
        }

        /// <summary>
        /// Removes a request outside the loop and notifies listeners the same way the loop does
        /// after an accepted replay.
        /// </summary>
        public static async Task RemoveRequestFromQueue(Request request)
        {
            RequestQueue.Remove(request);
            await ProcessQueueChanged(RequestQueue);
        }
    }
}
