namespace MauiRouteApp.Interfaces;

/// <summary>
/// Platform helpers; the app only holds a reference to it.
/// </summary>
public interface ICrossUtils
{
}
