namespace MauiRouteApp.Platforms.Android.ImagesFixes;

/// <summary>
/// EXIF orientation codes (TIFF tag 0x0112). ImageService parses the tag's numeric string into
/// this enum, so each value must equal its EXIF code.
/// </summary>
public enum ImageOrientation
{
    Undefined = 0,
    Normal = 1,
    FlipHorizontal = 2,
    Rotate180 = 3,
    FlipVertical = 4,
    Transpose = 5,
    Rotate90 = 6,
    Transverse = 7,
    Rotate270 = 8,
}
