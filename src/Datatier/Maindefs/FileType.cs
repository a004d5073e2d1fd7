/*
 * String constants for file format names; unlike enum members, each one carries its own text.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public static class FileType
{
    public const string jpeg = "jpeg";
    public const string pdf = "pdf";
    public const string png = "png";
    public const string tiff = "tiff";
    public const string unknown = "";
}
