/*
 * Models one stop of a route: its customer, its orders and items, and actual and expected
 * timestamps. Comparing those timestamps with the null-timestamp sentinel gives the arrival,
 * departure, completion and drive states. The computed members read the orders list or those
 * timestamps on each call, and stored totals such as totalCODAmount sit beside them without being
 * read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MauiRouteApp.Datatier.Maindefs {
  
    public class Stop {
        public long actualArrivalTimestamp = Constants.nullTimestamp;
        public long actualCompleteTimestamp = Constants.nullTimestamp;
        public long actualDriveDurationMinutes;
        public long actualDriveStartTimestamp = Constants.nullTimestamp;
        public long actualDepartureTimestamp = Constants.nullTimestamp;
        public long actualOnSiteMinutes;
        public string cancelReason = "";
        public long cancelledTimestamp = Constants.nullTimestamp;
        public string customerAddress_id = Constants.nullID;
        public Address customerAddress = new();
        public string customerName = "";
        public string customerPhone = "";
        public long expectedArrivalTimestamp = Constants.nullTimestamp;
        public long expectedDriveDurationMinutes;
        public long expectedDriveStartTimestamp = Constants.nullTimestamp;
        public long expectedDepartureTimestamp = Constants.nullTimestamp;
        public long expectedOnSiteMinutes;
        public long paymentAmount;
        public string _id = Constants.nullID;
        public bool isCanceled;
        public bool isDisabled;
        public bool isLocked;
        public bool isPostponed;
        public string notes = "";
        public List<Order> orders = [];
        public PaymentKind paymentKind = PaymentKind.none;
        public string paymentReferenceNumber = "";
        public string postponeReason = "";
        public long postponedTimestamp = Constants.nullTimestamp;
        public string route_id = Constants.nullID;
        public string signatureName = "";
        /// <summary>
        /// Starts at 1; NextStop and the route lookups go by list order, not this value.
        /// </summary>
        public long sortOrder = 1;
        public string siteCustomer_id = Constants.nullID;
        public long totalCODAmount;
        public long totalCost;
        public long totalDeliveries;
        public long totalInvoices;
        public long totalLargeParts;
        public long totalMiles;
        public long totalPickups;
        public long totalSales;
        public long totalTimeMinutes;

        /// <summary>
        /// Resets the four actual timestamps so HasArrived, HasDeparted, HasCompleted, IsEnroute
        /// and IsFinished turn false, while the actual minute durations are left as they are.
        /// </summary>
        public void ClearActualTimestamps()
        {
            this.actualArrivalTimestamp = Constants.nullTimestamp;
            this.actualDepartureTimestamp = Constants.nullTimestamp;
            this.actualCompleteTimestamp = Constants.nullTimestamp;
            this.actualDriveStartTimestamp = Constants.nullTimestamp;
        }

        /// <summary>
        /// Calls the callback once per item, order by order, with a running index that is not reset
        /// between orders: orders of 2 and 3 items give indices 0 to 4.
        /// </summary>
        public void EachItem(Action<Order, OrderItem, int> callback)
        {
            int i = 0;

            foreach (var order in orders)
            {
                foreach (var orderItem in order.orderItems)
                {
                    callback(order, orderItem, i);
                    i++;
                }
            }
        }

        /// <summary>
        /// Keeps only items marked complete, in order-then-item order, as a new list.
        /// </summary>
        public List<string> GetCompletedOrderItemIds() => orders.SelectMany(order => order.orderItems, (order, orderItem) => new { order, orderItem }).Where(orderAndItem => orderAndItem.orderItem.isComplete).Select(orderAndItem => orderAndItem.orderItem._id).ToList();
        public Order GetOrderById(string id) => this.orders.FirstOrDefault(order => order._id == id);
        public bool HasArrived => this.actualArrivalTimestamp != Constants.nullTimestamp;
        public bool HasDeparted => this.actualDepartureTimestamp != Constants.nullTimestamp;
        public bool HasCompleted => this.actualCompleteTimestamp != Constants.nullTimestamp;
        public bool IsEnroute => this.actualDriveStartTimestamp != Constants.nullTimestamp;
        /// <summary>
        /// Needs both arrival and completion, so a completion timestamp without an arrival does not
        /// count.
        /// </summary>
        public bool IsFinished => this.actualArrivalTimestamp != Constants.nullTimestamp && this.actualCompleteTimestamp != Constants.nullTimestamp;
        /// <summary>
        /// Summed from the orders' codAmount on each read, separate from the stored totalCODAmount.
        /// </summary>
        public long TotalCodAmount => this.orders.Sum(order => order.codAmount);
        public int TotalItems => this.orders.SelectMany(order => order.orderItems).Count();
    }
}
