/*
 * Calls App's private route rules by reflection. One test merges a locally edited route into the
 * route fetched from the server. The other refetches only when the server's version number
 * differs. The version test swaps App.CurrentRoute and App.CurrentDriver, then restores and
 * persists them so later tests in the App collection find the same route.
 */
using System.Reflection;
using MauiRouteApp.Authentication;
using MauiRouteApp.Datatier.Maindefs;
using Xunit;

namespace MauiRouteApp.Tests;

[Collection("App")]
public class RouteChangeRulesTests
{
    private readonly AppFixture _app;

    public RouteChangeRulesTests(AppFixture app) => _app = app;

    private static object CallApp(string method, params object[] args) =>
        typeof(App).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// A one-stop route whose single order, named "order-" plus the stop id, holds one item with
    /// the given photo ids and states.
    /// </summary>
    private static Route RouteWithItem(string stopId, string itemId, params (string id, TransientFileState state)[] photos)
    {
        var item = new OrderItem { _id = itemId };
        foreach (var (id, state) in photos) item.TransientFileStore.Add(id, state);
        var order = new Order { _id = "order-" + stopId, orderItems = { item } };
        return new Route { stops = { new Stop { _id = stopId, orders = { order } } } };
    }

    /// <summary>
    /// Lists an item's photos as id:State in store order, for example "server:Remote local:Local".
    /// </summary>
    private static string Photos(Route route, string itemId) =>
        string.Join(" ", route.GetOrderItemById(itemId).TransientFileStore.Items.Select(p => $"{p.Identifier}:{p.State}"));

    [Fact]
    public void MergeKeepsLocalAndQueuedPhotosAndTakesRemoteOnesFromTheServer()
    {
        var local = RouteWithItem("a", "item",
            ("local", TransientFileState.Local), ("queued", TransientFileState.Queued), ("old", TransientFileState.Remote));
        local.stops[0].orders[0].orderItems.Add(new OrderItem { _id = "gone-item" });
        local.GetOrderItemById("gone-item").TransientFileStore.Add("lost", TransientFileState.Local);
        local.stops.AddRange(RouteWithItem("gone-stop", "other", ("lost2", TransientFileState.Local)).stops);
        var remote = RouteWithItem("a", "item", ("server", TransientFileState.Remote));

        // Merges local into remote and is expected to return the remote route itself.
        var merged = (Route)CallApp("MergeLocalRouteIntoRemoteRoute", remote, local);

        Assert.Same(remote, merged);
        // The server's photo comes first, then the local Local and Queued photos; the local Remote
        // photo old is dropped in favour of the server's list.
        Assert.Equal("server:Remote local:Local queued:Queued", Photos(merged, "item"));
        // Items and stops missing from the server's route are not carried over, even when they
        // hold local photos.
        Assert.Null(merged.GetOrderItemById("gone-item"));
        Assert.Single(merged.stops);
        // With no remote route, the local route is returned as it is.
        Assert.Same(local, CallApp("MergeLocalRouteIntoRemoteRoute", null, local));
    }

    [Fact]
    public void RouteIsRefetchedOnlyWhenTheServerVersionDiffers()
    {
        var (savedRoute, savedDriver) = (App.CurrentRoute, App.CurrentDriver);
        try
        {
            // Runs on the app's thread; "changed" is the text expected in the update alert.
            bool Update(long version) => _app.Phone.Call(() => Task.FromResult((bool)CallApp("UpdateRouteIfDifferentVersion", version, "changed")));

            App.CurrentRoute = null;
            // No current route to compare against, so no refetch.
            Assert.False(Update(7));

            App.CurrentRoute = new Route { version = 7 };
            // The same version 7: no refetch and no alert.
            Assert.False(Update(7));
            Assert.DoesNotContain("Updated Route", _app.Phone.Run("show"));

            // Signs in and sets the driver before asking with a different version, because that
            // case fetches from the server.
            _app.Phone.Call(async () => (await Auth.Client.LoginAsync()).IsError);
            App.CurrentDriver = new Driver { _id = "1001" };
            Assert.True(Update(8));
            Assert.Contains("ALERT: Updated Route | changed", _app.Phone.Run("show"));
            _app.Phone.Run("answer");

            // The refetch replaced CurrentRoute with the server's route, which has four stops.
            Assert.Equal("7d530131-41cf-43a0-8921-e622c702cb84", App.CurrentRoute._id);
            Assert.Equal(4, App.CurrentRoute.stops.Count);
        }
        finally
        {
            (App.CurrentRoute, App.CurrentDriver) = (savedRoute, savedDriver);
            // Persists the restored route so the stored copy matches it again for later tests.
            _app.Phone.Call(async () => { await App.PersistCurrentRoute(); return true; });
        }
    }
}
