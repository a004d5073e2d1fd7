/*
 * End-to-end tests that start the route server and the phone through Session and check what the
 * phone prints and what the server logs and stores. Some begin on a fresh phone and tap Sign In
 * themselves; others start from OnRouteDetails. Restart keeps the phone's data folder, which lets
 * the first test check that a request made offline is sent once the app starts again.
 */
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>Start, sign-in, the route summary and the route details, driven through the phone stand-in against the route server stand-in.</summary>
public class StartAndSignInSessionTests
{
    [Fact]
    public void StartShowsSignInAndReplaysTheSavedQueue()
    {
        using var session = Session.OnRouteDetails();
        // While offline, the phone accepts the cancel but keeps it in its queue instead of sending
        // it.
        session.Send("offline");
        Assert.Contains("PROMPT: Confirm Cancel Stop", session.Send("tap Cancel Stop"));
        session.Send("answer customer closed");
        Assert.DoesNotContain("cancelStop", session.ServerLog);

        session.Restart();
        var screen = session.Send("show");

        Assert.Contains("screen: (LoginForm)", screen);
        Assert.Contains("label VersionLabel: Version 1.0.0 (1)", screen);
        // The saved queue is replayed at start, before anyone signs in again.
        Assert.Contains("cancelStop", session.ServerLog);
        Assert.Equal("customer closed", (string)session.ServerRoute["stops"]![0]!["cancelReason"]);
    }

    [Fact]
    public void SignInFetchesTheRouteAndOpensTheSummary()
    {
        using var session = new Session();
        // With location denied, Sign In stops at an alert; allowing location and approving lets
        // sign-in go on.
        session.Send("deny location");
        Assert.Contains("ALERT: Location Required", session.Send("tap Sign In"));
        session.Send("allow location");
        session.Send("answer Approve");

        Assert.Contains("screen: Route Summary", session.Send("show"));
        // The spacing matches the server's log line exactly, with the driver id from the sign-in
        // arguments.
        Assert.Contains("getRouteForDriverAsArray     driver=1001", session.ServerLog);
    }

    [Fact]
    public void RefusedSignInShowsTheErrorAndStays()
    {
        // This flag makes sign-in fail with access_denied, so no route is ever requested.
        using var session = new Session("--refuse-sign-in");
        Assert.Contains("ALERT: Error | access_denied", session.Send("tap Sign In"));
        session.Send("answer Dismiss");

        Assert.Contains("screen: (LoginForm)", session.Send("show"));
        Assert.DoesNotContain("getRouteForDriver", session.ServerLog);
    }

    [Fact]
    public void SummaryShowsTheRouteAndLogOutReturnsToSignIn()
    {
        using var session = new Session();
        session.Send("tap Sign In");
        var summary = session.Send("show");

        Assert.Contains("_truckNameLabel: Truck 7 (Isuzu NPR)", summary);
        Assert.Contains("DriverFieldLabel: John Doe", summary);
        Assert.Contains("TotalStopsFieldLabel: 4", summary);
        Assert.Contains("TotalMilesFieldLabel: 59.7", summary);
        Assert.Contains("TotalTimeFieldLabel: 03 hours, 05 minutes", summary);
        Assert.Contains("CodAmountFieldLabel: $527.75", summary);

        session.Send("tap Log Out");
        Assert.Contains("screen: (LoginForm)", session.Send("show"));
    }

    [Fact]
    public void DriverWithoutARouteSeesNoRoute()
    {
        // A driver id with no route in the routes file.
        using var session = new Session("--sign-in 1002,mlopez,Maria,Lopez");
        session.Send("tap Sign In");

        var summary = session.Send("show");
        Assert.Contains("No published route", summary);
        Assert.DoesNotContain("ShowDetailsButton", summary);
    }

    [Fact]
    public void DetailsListTheStopsBetweenTheMarkersAndDialThePhone()
    {
        using var session = Session.OnRouteDetails();
        var details = session.Send("show");

        // Six items: the start marker, the route's four stops and the end marker.
        Assert.Contains("list _listView: 6 items", details);
        Assert.Contains("_startLabel: Starting Address", details);
        Assert.Contains("CustomerNameLabel: Eastside Collision Center", details);
        Assert.Contains("label: RMA # 40117", details);
        Assert.Contains("label: 1 Delivery 1 Pickup for Dana Whitfield", details);
        Assert.Contains("_startLabel: Ending Address", details);
        var startCard = Session.Card(details, 1);
        var endCard = Session.Card(details, 6);
        Assert.DoesNotContain("button", startCard);
        // The second word of each button line is its control name, so the end marker offers
        // HeadToButton and nothing else.
        Assert.Equal(new[] { "HeadToButton" }, endCard.Split('\n').Where(l => l.Contains("button")).Select(l => l.Trim().Split(' ', ':')[1]));
        Assert.Contains("dial: (614) 555-0142", session.Send("tap (614) 555-0142"));
    }
}
