/*
 * Checks two round trips through the app's JSON converters. A request keeps only the members the
 * server receives. A route keeps its photos' local states and the selected stop's separate edits.
 */
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MauiRouteApp.Tests;

public class PersistenceRulesTests
{
    [Fact]
    public void RequestJsonLeavesOutClientSideMembers()
    {
        var request = new UploadOrderItemPhotoRequest { LocalFileName = "local.jpg" };

        // Serialized through RequestConverter, then parsed back so single members can be checked.
        var json = JObject.Parse(JsonConvert.SerializeObject(request, new RequestConverter()));

        Assert.Equal("uploadOrderItemPhoto", (string)json["command"]);
        Assert.Equal(request.requestID, (string)json["requestID"]);
        // LocalFileName, ResponseType and IsQueued belong on the device only and must be missing
        // from the written JSON.
        Assert.Null(json["LocalFileName"]);
        Assert.Null(json["ResponseType"]);
        Assert.Null(json["IsQueued"]);
    }

    [Fact]
    public void LocalRouteCopyKeepsPhotosAndTheSelectedStopsEdits()
    {
        var item = new OrderItem { _id = "i1" };
        item.photoFile_ids = new List<string> { "remote1" };
        item.TransientFileStore.Add("local1", TransientFileState.Local);
        item.TransientFileStore.MarkForDelete("remote1");
        var stop = new Stop { _id = "s1", orders = { new Order { _id = "o1", orderItems = { item } } } };
        // SelectedStop is a copy of the stop, so the signature name set on it must not reach
        // stops[0].
        var route = new Route { stops = { stop }, currentStop_id = "s1", SelectedStop = Utils.Clone(stop) };
        route.SelectedStop.signatureName = "Tony";

        var json = JsonConvert.SerializeObject(route, new RouteConverter());
        var restored = JsonConvert.DeserializeObject<Route>(json, new RouteConverter());

        Assert.Equal("Tony", restored.SelectedStop.signatureName);
        // The untouched stop reads back with an empty signatureName, not null.
        Assert.Equal("", restored.stops[0].signatureName);
        var restoredItem = Assert.Single(Assert.Single(restored.stops[0].orders).orderItems);
        // remote1 is still listed although marked for delete, ahead of local1, which was added
        // after it.
        Assert.Equal(new[] { "remote1", "local1" }, restoredItem.TransientFileStore.Items.Select(p => p.Identifier));
        Assert.True(restoredItem.TransientFileStore.Find("local1").IsLocal);
        Assert.True(restoredItem.TransientFileStore.Find("remote1").IsPendingDelete);
        // Writing the restored route again must give identical JSON, so the round trip neither
        // loses nor adds anything.
        Assert.Equal(json, JsonConvert.SerializeObject(restored, new RouteConverter()));
    }
}
