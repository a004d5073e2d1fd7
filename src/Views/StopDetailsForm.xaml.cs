/*
 * Shows the order items of the app's currently selected stop as one row per item, counts how many
 * rows report a deliver/pickup change, and moves on to the signature page. Update builds the rows
 * from App.CurrentRoute.SelectedStop in the constructor, and again whenever a boolean "isEditing"
 * query attribute arrives. Each row's change event adds its item to a completion set, which
 * updates CompletionText and turns IsNextEnabled on once every row has reported. The Next button
 * saves the route and navigates to SignatureForm, passing the same editing flag along.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Views;

public partial class StopDetailsForm : ContentPage, IQueryAttributable
{
	public event EventHandler Cancel;
	public event EventHandler Complete;
    public event EventHandler<RouteDetailsForm.StopIdEventArgs> UncancelStop;
    public event EventHandler<RouteDetailsForm.StopIdEventArgs> HeadToStop;
    public string SelectedStop { get; set; }

    public static readonly BindableProperty OrdersProperty =
        BindableProperty.Create(nameof(Orders), typeof(List<StopDetailsOrderItemAndOrder>), typeof(StopDetailsForm), new List<StopDetailsOrderItemAndOrder>(), BindingMode.TwoWay);

    public static readonly BindableProperty CompletionTextProperty =
        BindableProperty.Create(nameof(CompletionText), typeof(string), typeof(StopDetailsForm), "", BindingMode.TwoWay);

    public static readonly BindableProperty IsNextEnabledProperty =
        BindableProperty.Create(nameof(IsNextEnabled), typeof(bool), typeof(StopDetailsForm), false, BindingMode.TwoWay);

    public List<StopDetailsOrderItemAndOrder> Orders
    {
        get => (List<StopDetailsOrderItemAndOrder>)GetValue(OrdersProperty);
        set => SetValue(OrdersProperty, value);
    }

    public string CompletionText
    {
        get => (string)GetValue(CompletionTextProperty);
        set => SetValue(CompletionTextProperty, value);
    }

    public bool? IsNextEnabled
    {
        get => (bool?)GetValue(IsNextEnabledProperty);
        set => SetValue(IsNextEnabledProperty, value);
    }

    /// <summary>
    /// Update passes this to each row it builds, and Next forwards it to SignatureForm as
    /// "isEditing".
    /// </summary>
    private bool _isEditing;

    /// <summary>
    /// Used as a set of items that have reported a change: key and value are the same item, so an
    /// item that reports twice still counts once.
    /// </summary>
    private Dictionary<OrderItem, OrderItem> _completions = new Dictionary<OrderItem, OrderItem>();

    /// <summary>
    /// Becomes true once the user leaves for the signature page, so any later rebuild passes true
    /// to every row.
    /// </summary>
    private bool isSubsequentViewing = false;

    public StopDetailsForm()
	{
		InitializeComponent();
		// Next runs the async handler, which keeps the loading indicator shown until saving and
		// navigation have both finished.
		NextButton.PressedAsync = HandleSignatureButtonClickedAsync;
		BindingContext = this;

        // This runs in the constructor, before query attributes arrive, so the rows are built with
        // _isEditing and isSubsequentViewing both false; an "isEditing" query builds them again.
        Update();
    }

	void HandleCancelButtonClicked (object sender, EventArgs e)
	{
		Cancel?.Invoke (this, new EventArgs());
	}

	async void HandleSignatureButtonClicked (object sender, EventArgs e)
	{   
		isSubsequentViewing = true;
		await App.PersistCurrentRoute();
		var navigationArgs = new Dictionary<string, object>
		{
			["isEditing"] = _isEditing
		};
		Shell.Current.GoToAsync (nameof (SignatureForm), navigationArgs);
	}

    private async Task HandleSignatureButtonClickedAsync()
    {
        await LoadingIndicator.ShowUntilDone(async () =>
        {
			// Set before saving, so a rebuild on return already sees it.
			isSubsequentViewing = true;
			await App.PersistCurrentRoute();
            var navigationArgs = new Dictionary<string, object>
            {
                ["isEditing"] = _isEditing
            };
            await Shell.Current.GoToAsync(nameof(SignatureForm), navigationArgs);
        });
    }

    /// <summary>
    /// For example, 3 completions out of 5 rows gives "3 of 5 tasks complete".
    /// </summary>
    private string ComputeCompletionText(int completionsCount, int totalCount)
    {
        return $"{completionsCount} of {totalCount} tasks complete";
    }

    private void OnDeliverPickupChanged(object sender, StopDetailsViewCell.DeliverPickupChangedArgs e)
    {
        if (!_completions.ContainsKey(e.OrderItem))
        {
            _completions.Add(e.OrderItem, e.OrderItem);
        }

        var completionsCount = _completions.Count();

        CompletionText = ComputeCompletionText(completionsCount, Orders.Count());

        // This only switches the flag on; nothing here turns it back off.
        if (completionsCount == Orders.Count)
        {
            IsNextEnabled = true;
        }
    }


    private void Update()
    {
        var stop = App.CurrentRoute.SelectedStop;
        var list = new List<StopDetailsOrderItemAndOrder>();
        // Flattens orders into one row per order item, so two orders with 3 and 1 items give 4
        // rows.
        foreach (var order in stop.orders)
        {
            foreach (var orderItem in order.orderItems)
            {
                list.Add(new StopDetailsOrderItemAndOrder(orderItem, order, _isEditing, isSubsequentViewing));
            }

        }
        Orders = list;
        // The completion set is not cleared here, so completions recorded before a rebuild are
        // still counted in the text.
        var completionsCount = _completions.Count();
        CompletionText = ComputeCompletionText(completionsCount, Orders.Count());
    }

    void IQueryAttributable.ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a boolean value changes _isEditing and rebuilds the rows with it. A missing or
        // non-boolean value leaves it as it was.
        if (query.ContainsKey("isEditing") &&
            query.TryGetValue("isEditing", out var editingValue) &&
            editingValue is bool isEditingBoolean)
        {
			_isEditing = isEditingBoolean;
			Update();
        }
    }

    private void StopDetailsViewCell_ImagesChanged(object sender, ImagesChangedEventArgs e)
    {
        foreach (var order in Orders)
        {
            // Rows are matched by _id rather than by reference, and every row with that id gets
            // the new images.
            if (order.OrderItem._id == e.OrderItem._id)
            {
                order.Images = e.Images;
            }
        }
    }
}
