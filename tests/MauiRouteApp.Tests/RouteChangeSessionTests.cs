/*
 * Each test opens its own session already signed in on the route details, types phone commands,
 * and checks the printed screens against the server's request log and its saved state file. Card 2
 * of the details is the first real stop, because card 1 is the starting address marker, so it
 * matches stops[0] of the server's route. The last test edits the server's routes file before
 * tapping, so the server's route differs from the phone's copy.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace MauiRouteApp.Tests;

/// <summary>Postponing, cancelling and uncancelling a stop, arriving home, and a route changed on the server, driven through the phone stand-in against the route server stand-in.</summary>
public class RouteChangeSessionTests
{
    [Fact]
    public void PostponeAsksToConfirmAndForAReasonThenShowsTheBanner()
    {
        using var session = Session.OnRouteDetails();
        session.Send("tap Postpone");
        // Answering NO to the confirmation drops the postpone, and the next tap asks again from
        // the start.
        session.Send("answer NO");
        session.Send("tap Postpone");
        Assert.Contains("PROMPT: Why are you postponing this stop?", session.Send("answer YES"));
        // An empty reason ends the postpone without sending anything, as the log check below
        // shows.
        session.Send("answer");
        Assert.DoesNotContain("postponeStop", session.ServerLog);

        session.Send("tap Postpone");
        session.Send("answer YES");
        Assert.Contains("analytics: postponedStop", session.Send("answer running late"));

        Assert.Contains("postponedBanner: Postponed", Session.Card(session.Send("show"), 2));
        // ServerRoute reads the server's state file, so these checks see what the server stored
        // rather than the phone's copy.
        var stop = session.ServerRoute["stops"]![0]!;
        Assert.True((bool)stop["isPostponed"]);
        Assert.Equal("running late", (string)stop["postponeReason"]);
    }

    [Fact]
    public void CancelAsksForAReasonThenShowsTheCancelledBanner()
    {
        using var session = Session.OnRouteDetails();
        Assert.Contains("PROMPT: Confirm Cancel Stop", session.Send("tap Cancel Stop"));
        // Cancel skips the confirmation and asks for the reason at once; an empty answer sends
        // nothing.
        session.Send("answer");
        Assert.DoesNotContain("cancelStop", session.ServerLog);

        session.Send("tap Cancel Stop");
        session.Send("answer customer closed");

        var card = Session.Card(session.Send("show"), 2);
        Assert.Contains("cancelledBanner: Cancelled", card);
        Assert.Contains("UncancelStopButton", card);
        Assert.DoesNotContain("postponedBanner", card);
        var stop = session.ServerRoute["stops"]![0]!;
        Assert.True((bool)stop["isCanceled"]);
        // The server marks a cancelled stop as postponed too, yet its card shows only the
        // cancelled banner.
        Assert.True((bool)stop["isPostponed"]);
    }

    [Fact]
    public void UncancelBringsTheStopBack()
    {
        using var session = Session.OnRouteDetails();
        session.Send("tap Cancel Stop");
        session.Send("answer customer closed");
        session.Send("tap Uncancel");

        var card = Session.Card(session.Send("show"), 2);
        Assert.DoesNotContain("cancelledBanner", card);
        Assert.Contains("HeadToButton: Head To", card);
        Assert.Contains("uncancelStop", session.ServerLog);
        Assert.False((bool)session.ServerRoute["stops"]![0]!["isCanceled"]);
    }

    [Fact]
    public void ArrivingHomeEndsTheRouteAndSignsOut()
    {
        using var session = Session.OnRouteDetails();
        // Cancelling all four stops leaves only the ending marker, so Head To goes home.
        for (int i = 0; i < 4; i++)
        {
            session.Send("tap Cancel Stop");
            session.Send("answer closed");
        }
        session.Send("tap Head To");
        session.Send("answer YES");
        Assert.Contains("DestinationNameLabel: Home", session.Send("show"));

        session.Send("tap Arrive");
        Assert.Contains("ALERT: Route Finished", session.Send("answer YES"));
        session.Send("answer");

        Assert.Contains("screen: (LoginForm)", session.Send("show"));
        // The text after the first headToStop must hold a getRouteVersion request, so the version
        // check comes after heading home.
        Assert.Contains("getRouteVersion", session.ServerLog.Split("headToStop")[1]);
        Assert.Contains("endRoute", session.ServerLog);
        Assert.Equal(3, (int)session.ServerRoute["status"]);
    }

    [Fact]
    public void RouteChangedOnTheServerStopsTheDepartureAndRefreshesTheRoute()
    {
        using var session = Session.OnRouteDetails();
        var routes = JObject.Parse(File.ReadAllText(session.RoutesFile));
        routes["routes"]![0]!["stops"]![0]!["orders"]![0]!["notes"] = "Changed by dispatch";
        File.WriteAllText(session.RoutesFile, routes.ToString());

        session.Send("tap Head To");
        // Heading to the stop alerts that the route was updated and refetches it instead of
        // sending headToStop.
        Assert.Contains("ALERT: Updated Route", session.Send("answer YES"));
        session.Send("answer");

        Assert.Contains("NotesLabel: Changed by dispatch", session.Send("show"));
        // The trailing space keeps this from matching the getRouteForDriverAsArray request made at
        // sign-in.
        Assert.Contains("getRouteForDriver ", session.ServerLog);
        Assert.DoesNotContain("headToStop", session.ServerLog);
    }
}
