/*
 * Three item actions; unknown comes first, so it has value 0 and is the enum's default.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public enum OrderItemAction
{
    unknown,
    deliver,
    pickup,
}
