/*
 * Priorities as plain ints 0, 100 and 200, with room left for values between them.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public static class RequestPriority
{
    public const int High = 200;
    public const int Low = 0;
    public const int Medium = 100;
}
