/*
 * Two indicator kinds: stopCancelled has value 0 and stopPostponed has value 1.
 */
namespace MauiRouteApp.Components;

public enum IndicatorTypes
{
    stopCancelled,
    stopPostponed,
}
