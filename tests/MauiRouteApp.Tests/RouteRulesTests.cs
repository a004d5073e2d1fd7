/*
 * Unit tests on the route model alone: how Route.State follows the route status and the current
 * stop's timestamps, which stops count when picking the next stop or deciding the route is
 * finished, and what clearing a stop's actual timestamps keeps. MakeRoute builds a route with one
 * bare stop per id.
 */
using MauiRouteApp.Datatier.Maindefs;
using Xunit;

namespace MauiRouteApp.Tests;

public class RouteRulesTests
{
    private static Route MakeRoute(params string[] stopIds)
    {
        var route = new Route();
        foreach (var id in stopIds) route.stops.Add(new Stop { _id = id });
        return route;
    }

    [Fact]
    public void StateFollowsTheCurrentStopThroughADelivery()
    {
        var route = MakeRoute("a", "b");
        Assert.Equal(RouteState.awaitingStart, route.State);

        route.status = RouteStatus.started;
        // A started route with no current stop id is in the invalid state.
        Assert.Equal(RouteState.invalid, route.State);

        route.currentStop_id = "a";
        route.stops[0].actualDriveStartTimestamp = 1;
        Assert.Equal(RouteState.awaitingArrival, route.State);

        route.stops[0].actualArrivalTimestamp = 2;
        Assert.Equal(RouteState.awaitingCompletion, route.State);

        route.stops[0].actualCompleteTimestamp = 3;
        Assert.Equal(RouteState.awaitingDeparture, route.State);

        // The ending marker id is not in stops, yet the state goes back to awaiting arrival.
        route.currentStop_id = Constants.endingStopID;
        Assert.Equal(RouteState.awaitingArrival, route.State);

        route.status = RouteStatus.finished;
        Assert.Equal(RouteState.finished, route.State);
    }

    [Fact]
    public void CancelledAndPostponedStopsCountForFinishingTheRoute()
    {
        var route = MakeRoute("a", "b", "c");
        route.stops[0].actualArrivalTimestamp = 1;
        route.stops[0].actualCompleteTimestamp = 2;
        route.stops[1].isCanceled = true;
        route.stops[2].isPostponed = true;

        // Cancelled and postponed stops are skipped, and the first stop is completed, so there is
        // no next stop.
        Assert.Null(route.NextStop);
        Assert.True(route.AllStopsFinishedOrPostponed);
        // A postponed stop keeps AllStopsFinished false while a cancelled one does not, as the
        // last assertion shows.
        Assert.False(route.AllStopsFinished);

        route.stops[2].isPostponed = false;
        Assert.Same(route.stops[2], route.NextStop);
        Assert.False(route.AllStopsFinishedOrPostponed);

        route.stops[2].actualArrivalTimestamp = 3;
        route.stops[2].actualCompleteTimestamp = 4;
        Assert.True(route.AllStopsFinished);
    }

    [Fact]
    public void ClearingActualTimestampsKeepsCancelAndPostponeStamps()
    {
        var stop = new Stop
        {
            actualArrivalTimestamp = 1, actualDepartureTimestamp = 2, actualCompleteTimestamp = 3,
            actualDriveStartTimestamp = 4, postponedTimestamp = 5, cancelledTimestamp = 6,
        };

        stop.ClearActualTimestamps();

        Assert.False(stop.HasArrived || stop.HasDeparted || stop.HasCompleted || stop.IsEnroute);
        Assert.Equal(5, stop.postponedTimestamp);
        Assert.Equal(6, stop.cancelledTimestamp);
    }
}
