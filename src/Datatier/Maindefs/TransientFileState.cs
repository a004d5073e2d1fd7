/*
 * Three file states with implicit values 0, 1 and 2 in declaration order.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public enum TransientFileState
{
    Local,
    Queued,
    Remote
}
