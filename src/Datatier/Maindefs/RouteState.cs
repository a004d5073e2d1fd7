namespace MauiRouteApp.Datatier.Maindefs;

/// <summary>
/// started takes 4 and finished is pinned to 5; invalid follows as 6, and numeric values must stay
/// as they are.
/// </summary>
public enum RouteState
{
    awaitingArrival,
    awaitingCompletion,
    awaitingDeparture,
    awaitingStart,
    started,
    finished = 5,
    invalid,
}
