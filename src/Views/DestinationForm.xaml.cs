/*
 * Page that names where the driver is heading and passes the Arrive tap on to App. Its labels are
 * refilled from App.CurrentRoute each time the page appears.
 */
using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Maindefs;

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
        // With no route, or with neither branch below matching, the labels keep whatever text they
        // showed before.
        if (route == null) return;

        // The ending stop id means the leg back to the route's starting address, so the page shows
        // Home and that address.
        if (route.currentStop_id == Constants.endingStopID)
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
