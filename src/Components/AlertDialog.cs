namespace MauiRouteApp.Components;

/// <summary>
/// Asks the driver a question on the screen that is showing and gives back the answer: true for
/// accept, false for cancel.
/// </summary>
public class AlertDialog : ContentView
{
    public AlertDialog()
    {
        IsVisible = false;
    }

    public Task<bool> Show(IMauiContext mauiContext, string title, string message, string accept, string cancel)
    {
        Page page = Shell.Current?.CurrentPage ?? Microsoft.Maui.Controls.Application.Current.MainPage;
        return page.DisplayAlert(title, message, accept, cancel);
    }
}
