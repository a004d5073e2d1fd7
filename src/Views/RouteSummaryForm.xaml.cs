/*
 * Shows a summary of the current route on a page and lets the driver open the route details or log
 * out. Update reads App.CurrentRoute and App.CurrentDriver on the UI dispatcher and either fills
 * the value labels or shows the no-route message, and OnAppearing runs it each time the page
 * appears. Both the details navigation and the logout run inside LoadingIndicator.ShowUntilDone.
 * Init must run after InitializeComponent, because it looks up elements that only exist once the
 * XAML is loaded.
 */
using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Maindefs;
using Microsoft.Maui.Controls;
using System;
using MauiRouteApp.Authentication;
using Duende.IdentityModel.OidcClient.Browser;
using System.Threading.Tasks;
using static MauiRouteApp.ActivityIndicatorExtensions;

namespace MauiRouteApp.Views;

public partial class RouteSummaryForm : ContentPage
{
    public event EventHandler ShowDetails;
    public RouteSummaryForm()
    {
        InitializeComponent(); // Initializes the XAML
        // The button runs this delegate on press, so its navigation goes through the loading
        // indicator.
        ShowDetailsButton.PressedAsync = NavigateToRouteDetails;

        Init();
    }

    private async Task NavigateToRouteDetails()
    {
        await LoadingIndicator.ShowUntilDone(async ()=>
        {
            // Assumes MainPage is a Shell with a route registered under the RouteDetailsForm name;
            // otherwise the cast throws.
            await ((Shell)Application.Current.MainPage).GoToAsync(nameof(RouteDetailsForm));
        });
    }

    private void HandleShowDetailsButtonClicked(object sender, EventArgs e)
    {
        // Directly navigate to the new form
        ((Shell)Application.Current.MainPage).GoToAsync(nameof(RouteDetailsForm));
    }


    protected void Init()
    {
        // Looks each label up by its XAML name and reassigns the field, so a name that isn't in
        // the XAML leaves that field null.
        _truckNameLabel = this.FindByName<Label>("_truckNameLabel");
        DriverFieldLabel = this.FindByName<Label>("DriverFieldLabel");
        DateFieldLabel = this.FindByName<Label>("DateFieldLabel");
        TotalStopsFieldLabel = this.FindByName<Label>("TotalStopsFieldLabel");
        InvoicesToDeliverFieldLabel = this.FindByName<Label>("InvoicesToDeliverFieldLabel");
        PartsToDeliverFieldLabel = this.FindByName<Label>("PartsToDeliverFieldLabel");
        PickupsFieldLabel = this.FindByName<Label>("PickupsFieldLabel");
        PartsToPickupFieldLabel = this.FindByName<Label>("PartsToPickupFieldLabel");
        TotalMilesFieldLabel = this.FindByName<Label>("TotalMilesFieldLabel");
        TotalTimeFieldLabel = this.FindByName<Label>("TotalTimeFieldLabel");
        CodAmountFieldLabel = this.FindByName<Label>("CodAmountFieldLabel");

        // The logout button is shown only when App.UseAuth0 is true.
        LogOutButton.IsVisible = App.UseAuth0;
    }

    /// <summary>
    /// This only hides the value labels; their text is left unchanged. Update shows them again when
    /// a route appears later.
    /// </summary>
    private void HideValueLabels()
    {
        DateFieldLabel.IsVisible = false;
        TotalStopsFieldLabel.IsVisible = false;
        InvoicesToDeliverFieldLabel.IsVisible = false;
        PartsToDeliverFieldLabel.IsVisible = false;
        PickupsFieldLabel.IsVisible = false;
        PartsToPickupFieldLabel.IsVisible = false;
        TotalMilesFieldLabel.IsVisible = false;
        TotalTimeFieldLabel.IsVisible = false;
        CodAmountFieldLabel.IsVisible = false;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Update runs on every appearance, so a route or driver that changed while the page was
        // hidden is shown when it comes back.
        Update();
    }


    public void Update()
    {
        // Dispatch moves the work onto the UI thread, so Update can be called from background
        // code.
        Dispatcher.Dispatch(() =>
        {
            Route currentRoute = App.CurrentRoute;
            Locales.Locale currentLocale = Locales.GetCurrentLocale();
            try
            {
                if (currentRoute == null)
                {
                    NoRouteLabel.IsVisible = true;
                    RouteDataSection.IsVisible = false;
                    ShowDetailsButton.IsVisible = false;
                    HideValueLabels();
                }
                else
                {
                    NoRouteLabel.IsVisible = false;
                    RouteDataSection.IsVisible = true;
                    ShowDetailsButton.IsVisible = true;
                    // Turns every direct Label child of RouteDataSection visible again, undoing
                    // HideValueLabels; labels nested deeper are not reached.
                    foreach (var label in RouteDataSection.Children.OfType<Label>()) label.IsVisible = true;

                    Console.WriteLine("Updating UI elements");
                    _truckNameLabel.Text = currentRoute.truckName;
                    // If CurrentDriver is null, both parts become null and the label shows a
                    // single space.
                    DriverFieldLabel.Text = App.CurrentDriver?.firstName + " " + App.CurrentDriver?.lastName;
                    DateFieldLabel.Text = Formatters.FormatDate(currentRoute.date, Locales.GetCurrentLocaleCode());
                    TotalStopsFieldLabel.Text = currentRoute.stops.Count.ToString();
                    InvoicesToDeliverFieldLabel.Text = currentRoute.totalInvoices.ToString();
                    PartsToDeliverFieldLabel.Text = currentRoute.totalDeliveries.ToString();
                    PickupsFieldLabel.Text = currentRoute.totalPickups.ToString();
                    PartsToPickupFieldLabel.Text = currentRoute.totalStopsWithPickups.ToString();
                    // The stored mileage is unscaled first, then multiplied by the locale's
                    // DistanceModifier, so the shown distance follows the current locale.
                    TotalMilesFieldLabel.Text = (Fixed.Unscale(currentRoute.totalMiles) * currentLocale.DistanceModifier).ToString();
                    TotalTimeFieldLabel.Text = Formatters.FormatMinutes(currentRoute.totalTimeMinutes, "{0} hours, {1} minutes");
                    // The COD total is prefixed with the locale's currency symbol and formatted to
                    // two decimal places.
                    CodAmountFieldLabel.Text = currentLocale.CurrencySymbol + Fixed.Format(currentRoute.TotalCodAmount, 2);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the labels set before it with their new text
                // and the rest with their old text.
                Console.WriteLine("Exception during update: " + ex.Message);
            }
        });
    }

    private async void LogOutButton_Pressed(object sender, EventArgs e)
    {
        // Any other sender type does nothing.
        if (sender is Button pressedButton)
        {
            Console.WriteLine("LogOutButton clicked");
            // The button stays disabled while logout runs so repeated presses can't start a second
            // logout; finally re-enables it even on failure.
            pressedButton.IsEnabled = false;
            try
            {
                await LoadingIndicator.ShowUntilDone(async () =>
                {
                    BrowserResultType logoutResult = await Auth.Client.LogoutAsync();
                    Console.WriteLine($"RouteSummaryForm: logoutResult: {logoutResult}");
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception in LogOutButton_Pressed: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                pressedButton.IsEnabled = true;
            } 
            // This navigation runs after the finally block, whether logout succeeded or threw.
            await Shell.Current.GoToAsync("../..");
        }
    }



}
