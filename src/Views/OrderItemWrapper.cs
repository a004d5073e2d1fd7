/*
 * Pairs an order item with a person name and turns them into display text, reading the wrapped
 * item each time a property is read.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Views
{
    public class OrderItemWrapper
    {
        OrderItem _orderItem;
        string _whom;

        public OrderItemWrapper(OrderItem item, string whom)
        {
            _orderItem = item;
            _whom = whom;
        }

        public string PartForPerson
        {
            get
            {
                // Only pickup maps to "Pickup"; every other action value reads as "Delivery".
                var action = _orderItem.action == OrderItemAction.pickup ? "Pickup" : "Delivery";
                return $"1 {action} for {_whom}";
            }
        }

        public string PartDescription
        {
            get
            {
                return _orderItem.partDescription;
            }
        }
    }
}
