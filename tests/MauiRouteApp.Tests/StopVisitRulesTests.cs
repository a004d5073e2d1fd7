/*
 * Two groups of stop-visit tests. The first checks pure rules: how Route.State treats a current
 * stop that was completed without arriving, postponed or cancelled, and how LetterBoxSize scales a
 * picture into a box. The second runs in the shared app. WithScreen installs a one-stop route with
 * that stop selected, pushes the screen and runs the checks. It then pops to root, restores the
 * saved route and persists it, so later tests in the App collection start from the same state.
 */
using MauiRouteApp.Authentication;
using MauiRouteApp.Components;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier.Messages;
using MauiRouteApp.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Xunit;

namespace MauiRouteApp.Tests;

public class StopVisitRulesTests
{
    [Fact]
    public void StateWaitsForDepartureFromAPostponedOrCancelledStopAndForArrivalAtOneCompletedByEdit()
    {
        var a = new Stop { _id = "a", actualDriveStartTimestamp = 1 };
        var route = new Route { stops = { a, new Stop { _id = "b" } }, status = RouteStatus.started, currentStop_id = "a" };

        route.stops[1].actualCompleteTimestamp = 2;
        a.actualCompleteTimestamp = 2;
        // Stop a was started and completed but never arrived, as an edit can leave it, so the
        // state still waits for arrival.
        Assert.Equal(RouteState.awaitingArrival, route.State);

        a.isPostponed = true;
        // Postponing the current stop, and below cancelling it, gives awaiting departure whatever
        // its timestamps say.
        Assert.Equal(RouteState.awaitingDeparture, route.State);

        a.isPostponed = false;
        a.isCanceled = true;
        Assert.Equal(RouteState.awaitingDeparture, route.State);
    }

    [Fact]
    public void LetterBoxSizeFitsInsideTheBoxKeepingTheShapeAndNeverGrows()
    {
        var box = new Size(800, 600);
        // The scale is the smaller of the two box-to-picture ratios: 1600x1200 by 0.5 gives
        // 800x600, 1000x500 by 0.8 gives 800x400, and 300x900 by 2/3 gives 200x600.
        Assert.Equal(new Size(800, 600), Utils.LetterBoxSize(new Size(1600, 1200), box));
        Assert.Equal(new Size(800, 400), Utils.LetterBoxSize(new Size(1000, 500), box));
        Assert.Equal(new Size(200, 600), Utils.LetterBoxSize(new Size(300, 900), box));
        // A picture already inside the box keeps its size, so the scale never goes above 1.
        Assert.Equal(new Size(640, 480), Utils.LetterBoxSize(new Size(640, 480), box));
        // 4000x2 scales by 0.2 to a height of 0.4, which comes back as 1, so a thin picture stays
        // visible.
        Assert.Equal(new Size(800, 1), Utils.LetterBoxSize(new Size(4000, 2), box));
    }
}

/// <summary>The stop screens and the completion handler, run in the app on this process's phone.</summary>
[Collection("App")]
public class StopVisitAppRulesTests
{
    private readonly AppFixture _app;

    public StopVisitAppRulesTests(AppFixture app) => _app = app;

    private static OrderItem Item(string id, OrderItemAction action) => new() { _id = id, action = action, partDescription = id };

    /// <summary>Shows a screen made for <paramref name="stop"/> as the selected stop, runs the test, then puts all back.</summary>
    private void WithScreen(Stop stop, Func<ContentPage> screen, Action test)
    {
        var saved = App.CurrentRoute;
        // The stop is also the route's SelectedStop, so the pushed screen finds it there.
        App.CurrentRoute = new Route { _id = "r", stops = { stop }, SelectedStop = stop };
        try
        {
            _app.Phone.Call(async () => { await Shell.Current.Navigation.PushAsync(screen()); return true; });
            test();
        }
        finally
        {
            _app.Phone.Call(async () => { await Shell.Current.Navigation.PopToRootAsync(); return true; });
            App.CurrentRoute = saved;
            // Persisting after the restore stores the original route again, replacing whatever the
            // test route left in storage.
            _app.Phone.Call(async () => { await App.PersistCurrentRoute(); return true; });
        }
    }

    [Fact]
    public void LoadingOverlayHidesOnTheUiThreadWhenTheWorkEndsOnAnother()
    {
        var hiddenOnUi = _app.Phone.Call(async () =>
        {
            var overlay = new LoadingOverlay();
            bool? onUi = null;
            // Records whether the overlay was hidden on the main thread at the moment IsVisible
            // turns false.
            overlay.PropertyChanged += (s, e) => { if (e.PropertyName == "IsVisible" && !overlay.IsVisible) onUi = MainThread.IsMainThread; };
            // The work ends on a thread-pool thread, so hiding on the UI thread needs the overlay
            // to switch back.
            await overlay.ShowUntilDone(() => Task.Run(() => Task.Delay(50)));
            return onUi;
        });
        Assert.True(hiddenOnUi);
    }

    [Fact]
    public void EachRowCountsOnceAndNextOpensOnceEveryRowIsReported()
    {
        var stop = new Stop
        {
            _id = "s",
            orders =
            {
                new Order { _id = "o1", orderItems = { Item("d1", OrderItemAction.deliver) } },
                new Order { _id = "o2", orderItems = { Item("p1", OrderItemAction.pickup), Item("p2", OrderItemAction.pickup) } },
            },
        };
        WithScreen(stop, () => new StopDetailsForm(), () =>
        {
            _app.Phone.Run("tap Delivered");
            // A second Delivered tap on the same row does not count again.
            _app.Phone.Run("tap Delivered");
            var screen = _app.Phone.Run("show");
            Assert.Contains("1 of 3 tasks complete", screen);
            Assert.Contains("Next [disabled]", screen);

            // Not Picked Up reports p1 without completing it: it counts toward 3 of 3 but is left
            // out of the completed ids, and Next stays disabled until p2 is reported.
            _app.Phone.Run("tap Not Picked Up");
            Assert.Contains("Next [disabled]", _app.Phone.Run("show"));
            _app.Phone.Run("tap Picked Up 2");
            screen = _app.Phone.Run("show");
            Assert.Contains("3 of 3 tasks complete", screen);
            Assert.DoesNotContain("Next [disabled]", screen);
            Assert.Equal(new[] { "d1", "p2" }, stop.GetCompletedOrderItemIds());
        });
    }

    [Fact]
    public void GalleryLeftWithoutPhotosSettlesItsCarouselAtTheStart()
    {
        var position = _app.Phone.Call(() =>
        {
            var carousel = new ImageGalleryForm { Images = new() }.FindByName<CarouselView>("_carousel");
            // A position of -1 on an empty carousel is put back to 0.
            carousel.Position = -1;
            return Task.FromResult(carousel.Position);
        });

        Assert.Equal(0, position);
    }

    [Fact]
    public void SignatureFormListsTheMissingFieldsOfEachPaymentKindAndCutsTheAmountToTwoDecimals()
    {
        var stop = new Stop { _id = "s", totalDeliveries = 1, orders = { new Order { _id = "o", orderItems = { Item("d1", OrderItemAction.deliver) } } } };
        WithScreen(stop, () => new SignatureForm(), () =>
        {
            string Missing()
            {
                var alert = _app.Phone.Run("tap Complete Stop");
                _app.Phone.Run("answer OK");
                return alert.Trim();
            }

            _app.Phone.Run("type _paymentCollectedField 12.345");
            // 12.345 becomes 12.34, so the amount is cut to two decimals, not rounded.
            Assert.Contains("entry _paymentCollectedField: 12.34\n", _app.Phone.Run("show"));

            // Each missing field is listed on its own line in one alert; the amount already typed
            // is not among them.
            Assert.Equal("ALERT: Required Field Missing | Payment Type\nName\nSignature | [OK]", Missing());

            _app.Phone.Run("type _signatureNameField Tony");
            _app.Phone.Run("draw _signaturePad 10,10 50,40");
            _app.Phone.Run("type _paymentCollectedField abc");
            // With a name, a signature and an unparsable amount, every kind lacks Payment
            // Collected, and check and money order also need a reference number.
            foreach (var (kind, missing) in new[]
            {
                ("Cash", "Payment Collected"), ("Credit Card", "Payment Collected"),
                ("Check", "Payment Collected\nReference Number"), ("Money Order", "Payment Collected\nReference Number"),
            })
            {
                _app.Phone.Run("pick _paymentKindPicker " + kind);
                Assert.Equal($"ALERT: Required Field Missing | {missing} | [OK]", Missing());
            }
            // Every attempt stopped at an alert, so the stop was never completed.
            Assert.False(stop.HasCompleted);
        });
    }

    [Fact]
    public void CompletionUploadsLocalPhotosAndDropsOrDeletesThoseMarkedForDelete()
    {
        var item = Item("i1", OrderItemAction.deliver);
        var local = new OrderItemPhoto { Identifier = "local", IsLocal = true, OrderItemId = "i1" };
        var localDeleted = new OrderItemPhoto { Identifier = "local-deleted", IsLocal = true, IsPendingDelete = true, OrderItemId = "i1" };
        var queuedDeleted = new OrderItemPhoto { Identifier = "queued-deleted", IsQueued = true, IsPendingDelete = true, OrderItemId = "i1" };
        var remoteDeleted = new OrderItemPhoto { Identifier = "remote-deleted", IsRemote = true, IsPendingDelete = true, OrderItemId = "i1" };
        var remote = new OrderItemPhoto { Identifier = "remote", IsRemote = true, OrderItemId = "i1" };
        // The five photos cover local, local pending delete, queued pending delete, remote pending
        // delete and remote.
        item.TransientFileStore.AddMany(new List<OrderItemPhoto> { local, localDeleted, queuedDeleted, remoteDeleted, remote });
        var stop = new Stop { _id = "s", orders = { new Order { _id = "o", orderItems = { item } } } };
        // The queued upload of the queued photo marked for delete, which completion must take out
        // of the queue.
        var queuedUpload = new UploadOrderItemPhotoRequest { LocalFileName = "queued-deleted", orderItem_id = "i1" };
        // A copy of the queue taken first, so the requests completion adds can be found by
        // difference and removed afterwards.
        var before = Api.RequestQueue.ToArray();
        var localDeletedFile = Path.Combine(_app.Phone.Call(() => Task.FromResult(FileSystem.AppDataDirectory)), "local-deleted");
        System.IO.File.WriteAllText(localDeletedFile, "jpeg");
        // The deleted local photo exists both as a file in app data and in CrossStorage, so both
        // deletions can be checked.
        _app.Phone.Call(async () => { await App.CrossStorage.SaveFile("local-deleted", new byte[] { 1 }); return true; });

        // While offline, requests stay in the queue where they can be inspected.
        _app.Phone.Run("offline");
        WithScreen(stop, () => new ContentPage(), () =>
        {
            try
            {
                _app.Phone.Call(async () =>
                {
                    Api.RequestQueue.Enqueue(queuedUpload, 200);
                    await Shell.Current.Navigation.PushAsync(new ContentPage());
                    await App.HandleSignatureFormComplete(null, new SignatureForm.CompleteEventArgs { IsEditing = true });
                    return true;
                });

                var added = Api.RequestQueue.ToArray().Except(before).ToList();
                // Only the photo that is local and not pending delete is uploaded, and it becomes
                // queued.
                var upload = Assert.Single(added.OfType<UploadOrderItemPhotoRequest>());
                Assert.Equal("local", upload.LocalFileName);
                // Only the remote photo pending delete gets a server delete request.
                Assert.Equal(new[] { "remote-deleted" }, Assert.Single(added.OfType<DeleteOrderItemPhotosRequest>()).photoFile_ids);
                Assert.Single(added.OfType<CompleteStopRequest>());
                Assert.DoesNotContain(queuedUpload, Api.RequestQueue.ToArray());

                Assert.True(local.IsQueued);
                Assert.False(System.IO.File.Exists(localDeletedFile));
                Assert.Null(_app.Phone.Call(() => App.CrossStorage.LoadFile("local-deleted")));
                // The local and queued photos pending delete leave the store; the remote one
                // stays, with its delete request queued.
                Assert.Equal(new[] { "local", "remote-deleted", "remote" }, item.TransientFileStore.Items.Select(p => p.Identifier));
                Assert.True(stop.HasCompleted);
            }
            finally
            {
                _app.Phone.Call(async () =>
                {
                    // Requests this test added are removed so later tests see the queue as before.
                    foreach (var request in Api.RequestQueue.ToArray().Except(before)) await Api.RemoveRequestFromQueue(request);
                    return true;
                });
                _app.Phone.Run("online");
            }
        });
    }

    [Fact]
    public void APhotoUploadThatTheServerRefusesLeavesThePhotoLocal()
    {
        var item = Item("no-such-item", OrderItemAction.deliver);
        var photo = new OrderItemPhoto { Identifier = "refused", IsLocal = true, OrderItemId = "no-such-item" };
        item.TransientFileStore.AddMany(new List<OrderItemPhoto> { photo });
        var stop = new Stop { _id = "0a190e04-9c8d-4f1e-91d2-44901e9c9c35", orders = { new Order { _id = "o", orderItems = { item } } } };
        System.IO.File.WriteAllText(Path.Combine(_app.Phone.Call(() => Task.FromResult(FileSystem.AppDataDirectory)), "refused"), "jpeg");

        WithScreen(stop, () => new ContentPage(), () =>
        {
            var completing = _app.Phone.Call(async () =>
            {
                await Auth.Client.LoginAsync();
                // The server's current version of that route is copied into the test route before
                // completing.
                App.CurrentRoute.version = (await Api.GetRouteVersion("7d530131-41cf-43a0-8921-e622c702cb84")).version;
                await Shell.Current.Navigation.PushAsync(new ContentPage());
                // The completion task is returned unawaited because it waits at an alert that only
                // the next answer dismisses.
                return App.HandleSignatureFormComplete(null, new SignatureForm.CompleteEventArgs { IsEditing = true });
            });
            // The server refuses the upload for an unknown order item, and its message shows in
            // the alert.
            Assert.Contains("ALERT: Photo Upload Failed | Unknown order item no-such-item", _app.Phone.Run("answer OK"));
            completing.Wait();

            // The refused photo stays local under its original identifier.
            Assert.True(photo.IsLocal && !photo.IsRemote);
            Assert.Equal("refused", photo.Identifier);
        });
    }
}
