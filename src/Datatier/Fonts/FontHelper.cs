namespace MauiRouteApp.Datatier.Fonts;

public static class FontHelper
{
    /// <summary>
    /// The platform's sizes for the named font sizes, which MAUI no longer resolves on its own.
    /// </summary>
    public static double GetNamedFontSize(NamedSize size)
    {
        return size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Caption => 12,
            NamedSize.Subtitle => 16,
            NamedSize.Title => 24,
            _ => 14,
        };
    }
}
