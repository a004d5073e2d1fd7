/*
 * Looks up a Color in the application resources by key, falling back to the given color, or to
 * transparent, when none is found.
 */
using Microsoft.Maui.Graphics;

namespace MauiRouteApp
{
    public static class ColorsExtensions
    {
        public static Color FromResource(string key, Color? fallback = null)
        {
            if (Application.Current?.Resources.TryGetValue(key, out var value) == true
                && value is Color color)
            {
                return color;
            }

            return fallback ?? Colors.Transparent;
        }
    }
}
