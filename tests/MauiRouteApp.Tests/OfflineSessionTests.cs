/*
 * Drives whole app sessions through text commands. Each test starts its own Session on the route
 * details page and disposes it with using. It sends taps, answers, network switches, camera and
 * GPS input, then checks the printed screen and the server's log and saved state.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>The offline queue and its replay, track points and the unsynced-changes badge, driven through the phone stand-in against the route server stand-in.</summary>
public class OfflineSessionTests
{
    [Fact]
    public void OfflineWorkIsQueuedAndReplayedInPriorityOrder()
    {
        using var session = Session.OnRouteDetails();
        session.Send("tap Head To");
        session.Send("answer YES");
        // Everything tapped from here on happens offline and is expected to go to the queue.
        session.Send("offline");
        session.Send("tap Arrive");
        session.Send("answer YES");
        session.Send("tap Delivered 1");
        session.Send("tap Delivered 2");
        session.Send("tap ImageButton 1");
        session.Send("camera " + session.Picture(1600, 1200));
        session.Send("tap Add Photos");
        session.Send("tap Done");
        session.Send("tap NextButton");
        session.Send("pick _paymentKindPicker Cash");
        session.Send("type _signatureNameField Tony");
        session.Send("draw _signaturePad 10,10 50,50 90,20");
        session.Send("tap Complete Stop");
        // The toolbar badge shows the number of queued changes, 4 here.
        Assert.Contains("toolbar: [4]", session.Send("show"));
        session.Send("tap Head To");
        // Head To checks the server for route updates, which fails while offline.
        Assert.Contains("ALERT: Failed To Check For Route Updates", session.Send("answer YES"));
        session.Send("answer");
        // None of the offline work reached the server before the restart.
        Assert.DoesNotContain("arriveStop", session.ServerLog);

        // The restarted app replays the saved queue; wait 2 gives it time to finish.
        session.Restart();
        session.Send("wait 2");

        var log = session.ServerLog;
        // The first index of each command in the log must exist and rise: the signature upload,
        // then the photo, then arrive and complete. That is priority order, not the order of the
        // taps.
        var order = new[] { "uploadStopCompleteSignature", "uploadOrderItemPhoto", "arriveStop", "completeStop" }.Select(c => log.IndexOf(c)).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);
        // The server's copy of the first stop shows the replayed signature name, one photo and
        // every item complete.
        var stop = (JObject)session.ServerRoute["stops"]![0]!;
        Assert.Equal("Tony", (string)stop["signatureName"]!);
        Assert.Single(stop["orders"]![0]!["orderItems"]![0]!["photoFile_ids"]!);
        Assert.All(stop["orders"]![0]!["orderItems"]!, item => Assert.True((bool)item["isComplete"]!));

        session.Send("tap Sign In");
        session.Send("tap View Stops");
        session.Send("offline");
        session.Send("tap Cancel Stop");
        session.Send("answer shop closed");
        session.Send("online");
        session.Send("wait 1");
        // After going online again the cancel was replayed, and the badge went back to the synced
        // icon.
        Assert.Contains("toolbar: [icon shield_check_light]", session.Send("show"));
        Assert.Contains("cancelStop", session.ServerLog);
    }

    [Fact]
    public void PositionFixesBecomeTrackPointsOnTheServer()
    {
        using var session = Session.OnRouteDetails();
        session.Send("tap Head To");
        session.Send("answer YES");
        session.Send("gps 39.95 -82.9 10");
        // Waits long enough for the fix to be sent as a track point.
        session.Send("wait 16");

        Assert.Contains("submitTrackPoints", session.ServerLog);
        // Reads the server's saved state; trackPoints is expected to hold exactly one property
        // with exactly one point.
        var state = JObject.Parse(File.ReadAllText(Path.Combine(session.DataDir, "server/state.json")));
        var point = Assert.Single(((JObject)state["trackPoints"]!).Properties().Single().Value);
        Assert.Equal("39.95", (string)point["lat"]!);
        Assert.Equal("0a190e04-9c8d-4f1e-91d2-44901e9c9c35", (string)point["stop_id"]!);
    }

    [Fact]
    public void BadgeShowsTheQueueAndTellsOfIt()
    {
        using var session = Session.OnRouteDetails();
        Assert.Contains("toolbar: [icon shield_check_light]", session.Send("show"));
        Assert.Contains("ALERT: All Changes Synced | No changes to sync.", session.Send("tap shield_check_light"));
        session.Send("answer");

        session.Send("offline");
        session.Send("tap Cancel Stop");
        session.Send("answer shop closed");

        // One queued cancel shows as 1 on the badge, and tapping it gives the matching count.
        Assert.Contains("toolbar: [1]", session.Send("show"));
        Assert.Contains("ALERT: Unsynced Changes | You currently have 1 unsynced change.", session.Send("tap 1"));
    }
}
