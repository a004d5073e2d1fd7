namespace MauiRouteApp.Datatier.Maindefs;

/// <summary>
/// finished is pinned to 5, leaving 4 unused; invalid follows as 6, and numeric values must stay as
/// they are.
/// </summary>
public enum RouteState
{
    awaitingArrival,
    awaitingCompletion,
    awaitingDeparture,
    awaitingStart,
    finished = 5,
    invalid,
}
