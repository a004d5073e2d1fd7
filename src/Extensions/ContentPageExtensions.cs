using MauiRouteApp.Views;

namespace MauiRouteApp.Extensions;

public static class ContentPageExtensions
{
    /// <summary>
    /// Lets a page held as a plain ContentPage be shown: a Form runs its own Show, any other page
    /// has nothing to prepare.
    /// </summary>
    public static Task Show(this ContentPage page)
    {
        return page is Form form ? form.Show() : Task.CompletedTask;
    }
}
