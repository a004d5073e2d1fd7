/*
 * Six touch phases with implicit values 0 to 5 in declaration order.
 */
using Microsoft.Maui.Controls;

namespace MauiRouteApp.Effects;

public enum TouchActionType
{
    Entered,
    Pressed,
    Moved,
    Released,
    Exited,
    Cancelled
}
