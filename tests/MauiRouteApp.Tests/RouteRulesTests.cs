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
        Assert.Equal(RouteState.invalid, route.State);

        route.currentStop_id = "a";
        route.stops[0].actualDriveStartTimestamp = 1;
        Assert.Equal(RouteState.awaitingArrival, route.State);

        route.stops[0].actualArrivalTimestamp = 2;
        Assert.Equal(RouteState.awaitingCompletion, route.State);

        route.stops[0].actualCompleteTimestamp = 3;
        Assert.Equal(RouteState.awaitingDeparture, route.State);

        route.currentStop_id = "c08f7465-526d-406e-8a4d-86c92faaa621";
        Assert.Equal(RouteState.awaitingArrival, route.State);

        route.status = RouteStatus.finished;
        Assert.Equal(RouteState.finished, route.State);
    }
}
