/*
 * Binding context for one order-item row in a stop's details: it pairs the item with its order and
 * exposes display labels and visibility flags. The text properties are computed on each read from
 * the wrapped objects. The photo list and its count live in bindable properties that the Images
 * setter updates together. The isEditing and isActionSelected flags decide whether a completion
 * state is shown at all.
 */
using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Views;

namespace MauiRouteApp.Views;
public class StopDetailsOrderItemAndOrder : BindableObject
{
    public readonly OrderItem OrderItem;
    public readonly Order Order;

    public bool isEditing { get; set; }
    public bool isActionSelected { get; set; }

    public string OrderNumber
    {
        get { return "Order #" + Order.orderNumber; }
    }

    public string InvoiceNumber
    {
        get { return "Invoice #" + Order.invoiceNumber; }
    }

    public bool InvoiceNumberShowing
    {
        get { return Order.isDelivery; }
    }

    public string RmaNumber
    {
        get { return "RMA #" + Order.rmaNumber; }
    }

    public bool RmaNumberShowing
    {
        get { return Order.isPickup; }
    }

    public string SalesPersonText
    {
        get { return "Salesperson: " + Order.salesPerson; }
    }

    public bool SalesPersonShowing
    {
        get { return Order.salesPerson.Length > 0; }
    }

    public List<OrderItemPhotoWrapper> Images
    {
        get { return GetValue(ImagesProperty) as List<OrderItemPhotoWrapper>; }
        // Setting Images also stores the count and whether the list is non-empty, so bindings to
        // all three stay consistent; the assigned list must not be null, since its Count is read.
        set
        {
            var images = value;
            SetValue(ImagesProperty, images);
            SetValue(ImagesCountProperty, images.Count);
            SetValue(ImagesCountVisibleProperty, images.Count > 0);
        }
    }

    public bool ImagesCountVisible
    {
        // Computed from the stored list rather than read back from ImagesCountVisibleProperty.
        get { return (GetValue(ImagesProperty) as List<OrderItemPhotoWrapper>).Count > 0; }
    }

    public int ImagesCount
    {
        get { return (GetValue(ImagesProperty) as List<OrderItemPhotoWrapper>).Count; }
    }

    public string PickupsAndDeliveriesText
    {
        get { return "1 " + (OrderItem.action == OrderItemAction.deliver ? "Delivery" : "Pickup"); }
    }

    public string PartDescription
    {
        get { return OrderItem.partDescription; }
    }

    public string PickupOrDeliveryButtonText
    {
        get
        {
            // Any action other than deliver or pickup gives an empty string, so the negative text
            // becomes just "Not ".
            string doneText = "";
            switch (OrderItem.action)
            {
                case OrderItemAction.deliver:
                    doneText = "Delivered";
                    break;
                case OrderItemAction.pickup:
                    doneText = "Picked Up";
                    break;
                default:
                    break;
            }
            return doneText;
        }
    }

    public string PickupOrDeliveryNegativeButtonText
    {
        get
        {
            return "Not " + PickupOrDeliveryButtonText;
        }
    }

    public string Notes
    {
        get
        {
            return OrderItem.notes;
        }
    }


    public bool IsPickedUpOrDelivered
    {
        get
        {
            // True only when the item is complete and at least one of isEditing or
            // isActionSelected is set.
            return (isEditing && OrderItem.isComplete) || (isActionSelected && OrderItem.isComplete);
        }
    }


    public bool IsNotPickedUpOrDelivered
    {
        get
        {
            // Example: with isEditing true and an incomplete item, the property above is false, so
            // this one is true. With both flags false, both properties are false and neither state
            // shows.
            return (isEditing && !IsPickedUpOrDelivered) || (isActionSelected && !IsPickedUpOrDelivered);
        }
    }

    /// <summary>
    /// Each instance's constructor replaces this default list through the Images setter.
    /// </summary>
    public static readonly BindableProperty ImagesProperty =
        BindableProperty.Create("Images", typeof(List<OrderItemPhotoWrapper>), typeof(StopDetailsOrderItemAndOrder), new List<OrderItemPhotoWrapper>());

    public static readonly BindableProperty ImagesCountVisibleProperty =
        BindableProperty.Create("ImagesCountVisible", typeof(bool?), typeof(StopDetailsOrderItemAndOrder), false);

    public static readonly BindableProperty ImagesCountProperty =
        BindableProperty.Create("ImagesCount", typeof(int), typeof(StopDetailsOrderItemAndOrder), 0);

    public StopDetailsOrderItemAndOrder(OrderItem orderItem, Order order, bool _isEditing, bool _isActionSelected)
    {
        OrderItem = orderItem;
        Order = order;
        // Only the store's visible items are wrapped, so anything outside VisibleItems gets no
        // thumbnail and no count.
        Images = OrderItemPhotoWrapper.WrapPhotos(orderItem.TransientFileStore.VisibleItems);
        isEditing = _isEditing;
        isActionSelected = _isActionSelected;
    }
}
