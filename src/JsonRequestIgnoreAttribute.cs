/*
 * Marker attribute with no members, applicable to fields only.
 */
namespace MauiRouteApp
{
    [AttributeUsage(AttributeTargets.Field)]
    public class JsonRequestIgnoreAttribute : Attribute
    {
    }
}
