/*
 * Links shared code to a platform touch effect: the RoutingEffect is resolved by its effect id,
 * and whoever holds the effect calls OnTouchAction to raise TouchAction with a
 * TouchActionEventArgs whose values are fixed at construction.
 */
using MauiRouteApp.Effects;
using Microsoft.Maui.Graphics;

namespace MauiRouteApp.Effects;

public class TouchEffect : RoutingEffect
{
    public event TouchActionEventHandler TouchAction;

    public TouchEffect() : base("CylaTro.TouchEffect")
    {
    }

    public bool Capture { set; get; }

    public void OnTouchAction(Element element, TouchActionEventArgs args)
    {
        // Nothing happens when no handler is attached.
        TouchAction?.Invoke(element, args);
    }
}

public class TouchActionEventArgs : EventArgs
{
    public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
    {
        Id = id;
        Type = type;
        Location = location;
        IsInContact = isInContact;
    }

    public long Id { private set; get; }

    public TouchActionType Type { private set; get; }

    public Point Location { private set; get; }

    public bool IsInContact { private set; get; }
}
