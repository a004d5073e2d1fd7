using MauiRouteApp.Datatier;

namespace MauiRouteApp.Views;

/// <summary>
/// Shown after departing: where the driver is heading, and Arrive.
/// </summary>
public partial class DestinationForm : ContentPage
{
    public DestinationForm()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        var route = App.CurrentRoute;
        if (route == null) return;

        if (route.currentStop_id == "c08f7465-526d-406e-8a4d-86c92faaa621")
        {
            DestinationNameLabel.Text = "Home";
            DestinationAddressLabel.Text = Formatters.FormatAddress(route.startingAddress, twoLine: true, localeCode: Locales.GetCurrentLocaleCode());
        }
        else if (route.CurrentStop != null)
        {
            DestinationNameLabel.Text = route.CurrentStop.customerName;
            DestinationAddressLabel.Text = Formatters.FormatAddress(route.CurrentStop.customerAddress, twoLine: true, localeCode: Locales.GetCurrentLocaleCode());
        }
    }

    private void HandleArriveButtonClicked(object sender, EventArgs e)
    {
        App.HandleDestinationFormArrive(sender, e);
    }
}
