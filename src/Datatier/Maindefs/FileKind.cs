/*
 * String constants naming two file kinds, usable wherever a compile-time constant string is
 * needed.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public static class FileKind
{
    public const string orderItemPhoto = "orderItemPhoto";
    public const string signature = "signature";
}
