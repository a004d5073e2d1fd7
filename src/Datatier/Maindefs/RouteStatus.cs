/*
 * Route statuses; @new is a verbatim identifier because new is a C# keyword.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public enum RouteStatus
{
    @new,
    published,
    started,
    finished,
}
