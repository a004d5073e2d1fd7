/*
 * Presents an order and its wrapped items as display strings, computed from the wrapped order each
 * time a property is read.
 */
using MauiRouteApp.Datatier.Maindefs;
using System.Collections.Generic;

namespace MauiRouteApp.Views
{
    public class OrderWrapper
    {
        private Order _order;
        public string OrderNumber
        {
            get
            {
                // A null or empty order number reads as "Order #Not Set"; otherwise "42", for
                // example, gives "Order #42".
                var number = (string.IsNullOrEmpty(_order.orderNumber)) ? "Not Set" : _order.orderNumber;
                return $"Order #{number}";
            }
        }

        public string InvoiceOrRMANumber
        {
            get
            {
                var invoiceOrRMA = "";
                // Delivery orders show their invoice number and all others show their RMA number;
                // neither number is checked for empty.
                if (_order.isDelivery)
                    invoiceOrRMA = $"Invoice #{_order.invoiceNumber}";                
                else
                    invoiceOrRMA = $"RMA #{_order.rmaNumber}";
                return invoiceOrRMA;
            }
        }
        
        public List<OrderItemWrapper> OrderItems { get; set; }
        public OrderWrapper(Order order, List<OrderItemWrapper> orderItems)
        {
            _order = order;
            OrderItems = orderItems;
        }
    }
}
