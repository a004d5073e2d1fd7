/*
 * Shows one stop of the current route as a card and turns its buttons into route actions. When the
 * cell's binding context becomes a StopWrapper, Update reads the stop and fills the labels,
 * banners and a rebuilt list of order rows. The constructor hands the Task-returning handlers to
 * the buttons' PressedAsync. Each handler reads the stop id kept by the last Update, runs its work
 * under LoadingIndicator.ShowUntilDone and either navigates to StopDetailsForm or calls a method
 * on App. Most handlers also put that id in App.CurrentRoute.currentStop_id first.
 */
using CommunityToolkit.Maui.Views;
using MauiRouteApp.Controls;
using MauiRouteApp.Datatier.Messages;

namespace MauiRouteApp.Views;

public partial class RouteDetailsViewCell : ContentView
{
    /// <summary>
    /// Id of the stop most recently passed to Update. Every button handler reads it, and it stays
    /// null until Update has run once.
    /// </summary>
    private string _stopId;
    public int Position { get; set; }
    public string ActionPartsLabelText { get; set; }
    public int StopNumber { get; private set; }
    public string Notes { get; set; }
    public bool HasNotes { get; set; }
    
    /// <summary>
    /// Arguments for stop postponement events
    /// </summary>
    public class PostponeStopArgs : EventArgs
    {
        public string StopId { get; set; }
        public string Reason { get; set; }
        
        public PostponeStopArgs(string stopId, string reason)
        {
            StopId = stopId;
            Reason = reason;
        }
    }

    /// <summary>
    /// Arguments for stop cancellation events
    /// </summary>
    public class CancelStopArgs : EventArgs
    {
        public string StopId { get; set; }
        public string Reason { get; set; }

        public CancelStopArgs(string stopId, string reason)
        {
            StopId = stopId;
            Reason = reason;
        }
    }
    
    // Events for input forms
    public event EventHandler<RouteDetailsForm.StopIdEventArgs> EditStop;

    public event EventHandler<RouteDetailsForm.StopIdEventArgs> HeadToStop;
    public event EventHandler<RouteDetailsForm.StopIdEventArgs> UncancelStop;

    public event EventHandler<PostponeStopRequest> PostponeStop;
    /// <summary>
    /// Assigns the Task-returning handler variants to PressedAsync, so each button can await the
    /// whole action, including the loading indicator.
    /// </summary>
    public RouteDetailsViewCell()
    {
        InitializeComponent();

        EditButton.PressedAsync = HandleEditStopButtonClickedAsync;
        HeadToButton.PressedAsync = HandleHeadToButtonClickedAsync;
        PostponeButton.PressedAsync = HandlePostponeButtonClickedAsync;
        CancelStopButton.PressedAsync = CancelStopButtonClickedAsync;
        UncancelStopButton.PressedAsync = HandleUncancelStopButtonClickedAsync;
    }

    /// <summary>
    /// Refreshes only when the new context is a StopWrapper. Any other context leaves the cell as
    /// it was, and Update gets the stop's own customer address.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        if (BindingContext is StopWrapper wrapper)
        {
            var stop = wrapper._stop;

            Update(stop, stop.customerAddress);
        }
    }

    
    private async void HandleEditStopButtonClicked(object sender, EventArgs e)
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            // Selects the stop on the route by the cached id before navigating, so that
            // StopDetailsForm opens on this cell's stop.
            var selectedStop = App.CurrentRoute.GetStopById(_stopId);
            App.CurrentRoute.SelectedStop = selectedStop;
            // Navigate to StopDetailsForm with input type parameter
            var navigationArgs = new Dictionary<string, object>
            {
                { "isEditing", true }
            };

            await Shell.Current.GoToAsync("StopDetailsForm", navigationArgs);

        });
    }

    
    private async Task HandleEditStopButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            var selectedStop = App.CurrentRoute.GetStopById(_stopId);
            App.CurrentRoute.SelectedStop = selectedStop;
            // Navigate to StopDetailsForm with input type parameter
            var navigationArgs = new Dictionary<string, object>
        {
            { "isEditing", true }
        };

            await Shell.Current.GoToAsync("StopDetailsForm", navigationArgs);
        });
    }

    public void HandleHeadToButtonClicked(object sender, EventArgs e)
    {
        // Not awaited, so this handler returns before the head-to call finishes.
        LoadingIndicator.ShowUntilDone(async () =>
        {
          var stopIdArgs = new RouteDetailsForm.StopIdEventArgs(_stopId);
          await ((App)Microsoft.Maui.Controls.Application.Current).HandleDetailsFormHeadToStop(this, stopIdArgs);
        });
    }
    public async Task HandleHeadToButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            var stopIdArgs = new RouteDetailsForm.StopIdEventArgs(_stopId);
            await ((App)Microsoft.Maui.Controls.Application.Current).HandleDetailsFormHeadToStop(this, stopIdArgs);
        });
    }
    public async void HandlePostponeButtonClicked(object sender, EventArgs e)
    {
        // Exceptions from setting the current stop or from postponing are caught here and dropped,
        // so a failed postpone leaves the card unchanged.
        try
        {
            App.CurrentRoute.currentStop_id = _stopId;

            await LoadingIndicator.ShowUntilDone(async () =>
            {
            await App.PostponeStop(_stopId);
            });
        }
        catch (Exception)
        {
   
        }
        
    }
    public async Task HandlePostponeButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            // The try sits inside the indicator callback, so exceptions are dropped before
            // ShowUntilDone sees them.
            try
            {
                App.CurrentRoute.currentStop_id = _stopId;
                await App.PostponeStop(_stopId);
            }
            catch (Exception)
            {
            }

        });
    }
    /// <summary>
    /// Renders the given cell, not this one. Index 0 and the last index get the route's starting
    /// address, and every other stop gets its customer address. With 5 stops, indexes 0 and 4 use
    /// startingAddress and 1 to 3 use customerAddress. A stop missing from the list gets index -1
    /// and uses its customer address, unless the list is empty.
    /// </summary>
    public void HandleRenderViewCell(List<Datatier.Maindefs.Stop> stops, Datatier.Maindefs.Stop stop, RouteDetailsViewCell cell, Action<object, RouteDetailsForm.StopIdEventArgs> handlePostponeStop)
    {
        int i = stops.IndexOf(stop);
        var route = App.CurrentRoute;
        var address = (i == 0 || i == stops.Count - 1) ? route.startingAddress : stop.customerAddress;
        cell.Update(stop, address);

        // Add text "Postponed" to visable via the PostponedBanner
        cell.postponedBanner.IsVisible = stop.isPostponed;
    }


    private async void CancelStopButtonClicked(object sender, EventArgs e)
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            // Copies the id before the await, so the cancel call gets the same id that was stored
            // as the current stop.
            var currentStopId = _stopId;
            App.CurrentRoute.currentStop_id = currentStopId;

            await App.HandleCancelStopButtonClickedAsync(currentStopId);
        });
    }

    private async Task CancelStopButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            var currentStopId = _stopId;
            App.CurrentRoute.currentStop_id = currentStopId;

            await App.HandleCancelStopButtonClickedAsync(currentStopId);
        });
    }

    /// <summary>
    /// The uncancel call takes no stop id. Setting currentStop_id beforehand is the only way this
    /// handler hands over the stop.
    /// </summary>
    private async void HandleUncancelStopButtonClicked(object sender, EventArgs e)
    {
        App.CurrentRoute.currentStop_id = _stopId;

        await LoadingIndicator.ShowUntilDone(async () =>
        {
            await App.HandleUncancelStopButtonClickedAsync();
        });
    }
    private async Task HandleUncancelStopButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
            App.CurrentRoute.currentStop_id = _stopId;

            await App.HandleUncancelStopButtonClickedAsync();

        });
    }


    /// <summary>
    /// Reads the label's already formatted text as the number. Nothing happens if the label is
    /// missing or the device has no dialer.
    /// </summary>
    private void DialPhoneNumber(object sender, EventArgs e)
    {
        var label = this.FindByName<Label>("_customerPhoneLabel");
        if (label != null)
        {
            var phoneNumber = label.Text;
            if (Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Default.IsSupported)
            {
                Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Default.Open(phoneNumber);
            }
        }
    }
    /// <summary>
    /// Fills the name, address and phone labels, then rebuilds the order rows. Update calls it only
    /// for stops with at least one order, which is what makes the calls to stop.orders.First()
    /// below safe to reach.
    /// </summary>
    private void UpdateOrdersStackLayout(Datatier.Maindefs.Stop stop, Datatier.Maindefs.Address address)
    {
        // A null address shows "Not Set ..."; otherwise the address is formatted on two lines for
        // the current locale.
        string customerAddress = address == null ? "Not Set ..." : Formatters.FormatAddress(address, twoLine: true, localeCode: Datatier.Locales.GetCurrentLocaleCode());
        string customerName = stop.customerName;
        string customerPhone = Formatters.FormatPhone(stop.customerPhone);

        CustomerNameLabel.Text = stop.customerName;
        CustomerAddressLabel.Text = customerAddress;
        _customerPhoneLabel.Text = customerPhone;

        // The phone label sits in _orderLayout, so clearing this layout leaves it in place. Every
        // row below is rebuilt from scratch each time, so repeated updates don't pile up rows.
        _ordersStackLayout.Children.Clear();

        // Separate the orders by type
        var orderOrders = stop.orders.Where(o => !string.IsNullOrWhiteSpace(o.orderNumber)).ToList();
        // The groups are filtered on their own, so an order with both an order number and an
        // invoice number appears in both rows.
        var invoiceOrders = stop.orders.Where(o => !string.IsNullOrWhiteSpace(o.invoiceNumber)).ToList();
        var rmaOrders = stop.orders.Where(o => !string.IsNullOrWhiteSpace(o.rmaNumber)).ToList();
        // Spacer
        var spacer1 = new BoxView { HeightRequest = 1, BackgroundColor = (Color)Application.Current.Resources["Primary"], Margin = new Thickness(0, 12, 0, 12) };
        _ordersStackLayout.Children.Add(spacer1);

        if (orderOrders.Any())
        {
            var orderOrdersLabel = new Label
            {
                Text = $"Order # {string.Join(", ", orderOrders.Select(o => o.orderNumber))}",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["Primary"]
            };
            _ordersStackLayout.Children.Add(orderOrdersLabel);
        }

        if (invoiceOrders.Any())
        {
            var invoiceOrdersLabel = new Label
            {
                Text = $"Invoice # {string.Join(", ", invoiceOrders.Select(o => o.invoiceNumber))}",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["Primary"]
            };
            _ordersStackLayout.Children.Add(invoiceOrdersLabel);
        }

        if (rmaOrders.Any())
        {
            var rmaOrdersLabel = new Label
            {
                Text = $"RMA # {string.Join(", ", rmaOrders.Select(o => o.rmaNumber))}",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["Primary"]
            };
            _ordersStackLayout.Children.Add(rmaOrdersLabel);
        }
        // The closing divider is added only when at least one number row was added; otherwise the
        // opening spacer stands alone.
        if (rmaOrders.Any() || invoiceOrders.Any() || orderOrders.Any())
        {
            // Spacer
            var spacer2 = new BoxView { HeightRequest = 1, BackgroundColor = (Color)Application.Current.Resources["Primary"], Margin = new Thickness(0, 12, 0, 12) };
            _ordersStackLayout.Children.Add(spacer2);
        }
        // Show number of deliveries and pickups

        int totalDeliveryCount = 0;
        int totalPickupCount = 0;
        // Sums the item counts over every order of the stop, not just the orders that have
        // numbers.
        foreach (var o in stop.orders)
        {
            totalDeliveryCount += o.TotalItemsToDeliver;
            totalPickupCount += o.TotalItemsToPickup;
        }

        if (totalDeliveryCount > 0 || totalPickupCount > 0)
        {
            // Each part is empty at zero and pluralised above one. Two deliveries and no pickups
            // give "2 Deliveries " before the trim and "2 Deliveries" after it. One of each gives
            // "1 Delivery 1 Pickup".
            string deliveryText = totalDeliveryCount <= 0 ? "" : $"{totalDeliveryCount} { (totalDeliveryCount == 1 ? "Delivery" : "Deliveries")}";
            string pickupText = totalPickupCount <= 0 ? "" : $"{totalPickupCount} { (totalPickupCount == 1 ? "Pickup" : "Pickups")}";
            string countText = (deliveryText + " " + pickupText).Trim();

            // Optionally include salesperson if needed
            if (!string.IsNullOrEmpty(stop.orders.First().salesPerson))
            {
                countText += $" for {stop.orders.First().salesPerson}";
            }

            Label deliveryPickupCountLabel = new Label
            {
                Text = countText,
                FontSize = 16,
                Padding = new Thickness(0, 10,0,10),
                Style =(Style)Application.Current.Resources["InputLabel"],
            };

            _ordersStackLayout.Children.Add(deliveryPickupCountLabel);
        }
        else
        {
            // With no items to deliver or pick up, no count row is added and this separate label
            // is cleared instead.
            _pickupDeliveryCountLabel.Text = "";
        }
    }

    /// <summary>
    /// Builds one line from the non-blank parts joined by single spaces, in a fixed order: name,
    /// address, phone, invoice, RMA, delivery count and pickup count. For example, a named stop
    /// with invoice 12 and 3 pickups, and blank address and phone, gives "Name Invoice # 12 3
    /// Pickups". A null order skips both order numbers.
    /// </summary>
    private string FormatStopDetails(Datatier.Maindefs.Stop stop, Datatier.Maindefs.Order order, int deliveryCount, int pickupCount)
    {
        List<string> individualDetails = new();

        string customerAddress = Formatters.FormatAddress(stop.customerAddress, twoLine: true, localeCode: Datatier.Locales.GetCurrentLocaleCode());
        string customerPhone = Formatters.FormatPhone(stop.customerPhone);

        if (!string.IsNullOrWhiteSpace(stop.customerName))         
            individualDetails.Add(stop.customerName);
    
        
        if (!string.IsNullOrWhiteSpace(customerAddress))         
            individualDetails.Add(customerAddress);
        
        if (!string.IsNullOrWhiteSpace(customerPhone))
            individualDetails.Add(customerPhone);
        

       if (!string.IsNullOrWhiteSpace(order?.invoiceNumber))
            individualDetails.Add("Invoice # " + order.invoiceNumber);
       
        if (!string.IsNullOrWhiteSpace(order?.rmaNumber))
            individualDetails.Add("RMA # " + order.rmaNumber);

        if (deliveryCount > 0)
            individualDetails.Add($"{deliveryCount} { (deliveryCount == 1 ? "Delivery" : "Deliveries")}");

        if (pickupCount > 0)
            individualDetails.Add($"{pickupCount} { (pickupCount == 1 ? "Pickup" : "Pickups")}");

        return string.Join(" ", individualDetails);
    }
    /// <summary>
    /// Resets and refills the whole card from one stop, so a reused cell shows nothing from its
    /// previous stop. The address argument is used only for the order section. A null stop throws
    /// when its id is read, and the outer catch swallows that, leaving the card untouched.
    /// </summary>
    public void Update(Datatier.Maindefs.Stop stop, Datatier.Maindefs.Address address)
    {
        try
        {
            // Cached before any other work, so the buttons act on this stop even if the rest of
            // the update fails.
            _stopId = stop._id;
            // First, last and lunch stop are recognised by comparing the stop id to the fixed ids in
            // Constants. A stop with any other id is treated as an ordinary stop with orders.
            var isLastStop = (stop._id == Datatier.Maindefs.Constants.endingStopID);
            var isFirstStop = (stop._id == Datatier.Maindefs.Constants.startingStopID);
            var isLunchStop = (stop._id == Datatier.Maindefs.Constants.lunchStopID);
            // The first and last stops never show orders; every other stop, including the lunch
            // stop, does.
            bool showOrders = (!isFirstStop && !isLastStop);
            try
            {
                // Cleared first because the first and last branches set only the address, and
                // ordinary stops get their labels from UpdateOrdersStackLayout.
                CustomerNameLabel.Text = "";
                CustomerAddressLabel.Text = "";
                _customerPhoneLabel.Text = "";

                if (isFirstStop)
                {
                    _startLabel.Text = "Starting Address";
                    _startLabel.FontAttributes = FontAttributes.Bold;
                    _startLabel.TextColor = Datatier.Colors.Primary;
                    _startLabel.IsVisible = true;
                
                    CustomerAddressLabel.Text = Formatters.FormatAddress(App.CurrentRoute.startingAddress, twoLine: true, localeCode: Datatier.Locales.GetCurrentLocaleCode());
                   
                }
                else if (isLastStop)
                {
                    _startLabel.Text = "Ending Address";
                    _startLabel.FontAttributes = FontAttributes.Bold;
                    _startLabel.TextColor = Datatier.Colors.Primary;
                    _startLabel.IsVisible = true;

                    // The ending stop also shows the route's starting address, so both ends
                    // display the same place.
                    CustomerAddressLabel.Text = Formatters.FormatAddress(App.CurrentRoute.startingAddress, twoLine: true, localeCode: Datatier.Locales.GetCurrentLocaleCode());
               }
                else
                {
                    _startLabel.IsVisible = false;
                }
                _ordersStackLayout.IsVisible = showOrders;
                _ordersStackLayout.Children.Clear();

                // Stops with orders get the full rebuild; an ordinary stop with null or no orders
                // gets a single placeholder row.
                if (showOrders && stop.orders != null && stop.orders.Any())
                {
                    UpdateOrdersStackLayout(stop, address);
                }
                else if (showOrders)
                {
                    var noOrdersLabel = new Label
                    {
                        Text = "No order available",
                        FontAttributes = FontAttributes.Italic,
                        TextColor = Colors.Gray
                    };
                    _ordersStackLayout.Children.Add(noOrdersLabel);
                }

                // A cancelled stop shows only the cancelled banner, even when it is also
                // postponed.
                postponedBanner.IsVisible = stop.isPostponed && !stop.isCanceled ;
                cancelledBanner.IsVisible = stop.isCanceled;

            }
            catch (Exception)
            {
                // Stops at the first failure, so labels set before the exception stay as they are.
                return;
            }
        }
        catch (Exception)
        { }
    }
}
