/*
 * Models a route as an ordered list of stops holding orders and order items, and derives progress,
 * lookups and totals by walking that list on each read. The route's position is kept as the
 * currentStop_id and previousStop_id strings, which the id lookups resolve and which State
 * combines with the route status and the current stop's timestamps and flags.
 */
using System.Collections.Generic;
using System.Linq;

namespace MauiRouteApp.Datatier.Maindefs {
    
    public class Route
    {
        /// <summary>
        /// Canceled stops are skipped, and every other stop must be finished and not postponed, so
        /// one postponed stop makes this false. With no stops left it is true.
        /// </summary>
        public bool AllStopsFinished => this.stops.Where(stop => !stop.isCanceled).All(stop => (!stop.isPostponed && stop.IsFinished));
        /// <summary>
        /// Postponed and canceled stops are filtered out first, so this is true when every
        /// remaining stop is finished, or when none remain.
        /// </summary>
        public bool AllStopsFinishedOrPostponed => this.stops.Where(stop => !stop.isCanceled && !stop.isPostponed).All(stop => (stop.isPostponed || stop.IsFinished));
        /// <summary>
        /// Yields null when currentStop_id matches no stop in the list.
        /// </summary>
        public Stop CurrentStop => GetStopById(this.currentStop_id);
        /// <summary>
        /// Goes by list position, not sortOrder: it returns the first stop that is neither
        /// canceled, postponed nor finished, or null when none is left.
        /// </summary>
        public Stop NextStop => this.stops.FirstOrDefault(stop => !stop.isCanceled && !stop.isPostponed && !stop.IsFinished);

        /// <summary>
        /// Searches the orders of every stop, canceled ones included, and returns the first match
        /// or null.
        /// </summary>
        public Order GetOrderById(string id) => this.stops.SelectMany(stop => stop.orders).FirstOrDefault(order => order._id == id);
        public OrderItem GetOrderItemById(string id) => this.stops.SelectMany(stop => stop.orders).SelectMany(order => order.orderItems).FirstOrDefault(orderItem => orderItem._id == id);
        /// <summary>
        /// Reads each item's full file list, so photos marked for deletion are still found.
        /// </summary>
        public OrderItemPhoto GetOrderItemPhotoById(string id) => this.stops.SelectMany(stop => stop.orders).SelectMany(order => order.orderItems).SelectMany(orderItem => orderItem.TransientFileStore.Items).FirstOrDefault(tf => tf.Identifier == id);
        public Stop GetStopById(string id) => this.stops.FirstOrDefault(stop => stop._id == id);

        /// <summary>
        /// Only compares the id with the sentinel; the stop itself may be missing, which leaves
        /// CurrentStop null.
        /// </summary>
        public bool HasCurrentStop => this.currentStop_id != Constants.nullID;
        public bool IsStarted => status == RouteStatus.started;
        public bool IsFinished => status == RouteStatus.finished;
        public Stop PreviousStop => GetStopById(this.previousStop_id);
        

        /// <summary>
        /// Checks run in a fixed order and the first match wins. For a started route whose current
        /// stop has both arrival and complete timestamps, the result is awaitingDeparture even
        /// though HasArrived also holds. The ending-stop id reaches awaitingArrival without a
        /// matching stop; an unknown id, or a stop neither arrived nor enroute, gives invalid.
        /// </summary>
        public RouteState State
        {
            get
            {
                var currentStop = this.CurrentStop;

                if (this.status == RouteStatus.finished) return RouteState.finished;
                if (this.status != RouteStatus.started) return RouteState.awaitingStart;
                if (currentStop != null && (currentStop.IsFinished || currentStop.isPostponed || currentStop.isCanceled)) return RouteState.awaitingDeparture;
                if (currentStop != null && currentStop.HasArrived) return RouteState.awaitingCompletion;
                if (this.currentStop_id == Constants.endingStopID || (currentStop != null && currentStop.IsEnroute)) return RouteState.awaitingArrival;

                return RouteState.invalid;
            }
        }

        /// <summary>
        /// Sums codAmount over each stop's orders rather than the stored totalCODAmount fields.
        /// </summary>
        public long TotalCodAmount => this.stops.Sum(stop => stop.TotalCodAmount);
        public int TotalStops => this.stops.Count;
        public int TotalStopsFinished => this.stops.Count(stop => stop.IsFinished);
        public int TotalStopsPostponed => this.stops.Count(stop => stop.isPostponed);
        public int TotalItems => this.stops.SelectMany(stop => stop.orders).Sum(order => order.orderItems.Count);
        /// <summary>
        /// Counts deliver items across all stops, canceled ones included; the pickup count below
        /// works the same way.
        /// </summary>
        public int TotalItemsToDeliver => this.stops.SelectMany(stop => stop.orders, (stop, order) => new { stop, order }).SelectMany(stopOrder => stopOrder.order.orderItems, (stopOrder, orderItem) => orderItem).Count(orderItem => orderItem.action == OrderItemAction.deliver);

        public int TotalItemsToPickup => this.stops.SelectMany(stop => stop.orders, (stop, order) => new { stop, order })
            .SelectMany(stopOrder => stopOrder.order.orderItems, (stopOrder, orderItem) => orderItem)
            .Count(orderItem => orderItem.action == OrderItemAction.pickup);

        /// <summary>
        /// Counts each stop at most once, since the inner loop breaks at the first order holding a
        /// deliver item: a stop with two delivering orders adds 1.
        /// </summary>
        public int TotalStopsWithDeliveries {
            get
            {
                int totalStopsWithDeliveries = 0;

                foreach (var stop in this.stops)
                {
                    foreach (var order in stop.orders)
                    {
                        bool hasDelivery = false;
                        if (order.orderItems.Any(orderItem => orderItem.action == OrderItemAction.deliver)) { hasDelivery = true; totalStopsWithDeliveries++; }
                        if (hasDelivery) break;
                    }
                }

                return totalStopsWithDeliveries;
            }
        }

        /// <summary>
        /// Computed the same way for pickup items, and it never reads the stored
        /// totalStopsWithPickups field, whose name differs only in case.
        /// </summary>
        public int TotalStopsWithPickups {
            get
            {
                int totalStopsWithPickups = 0;

                foreach (var stop in this.stops)
                {
                    foreach (var order in stop.orders)
                    {
                        bool hasPickup = false;
                        if (order.orderItems.Any(orderItem => orderItem.action == OrderItemAction.pickup)) { hasPickup = true; totalStopsWithPickups++; }
                        if (hasPickup) break;
                    }
                }

                return totalStopsWithPickups;
            }
        }

        public string _id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string truck_id = Constants.nullID;
        public string driver_id = Constants.nullID;
        public long actualDriveHomeArrivalTimestamp = Constants.nullTimestamp;
        public long actualDriveHomeDurationMinutes;
        public long actualDriveHomeStartTimestamp = Constants.nullTimestamp;
        public long actualLoadingDurationMinutes;
        public long actualLoadingTimestamp = Constants.nullTimestamp;
        public long actualStartTimestamp = Constants.nullTimestamp;
        public string calculationErrorMessage = "";
        public long costPerDeliveryPercentOfSales;
        public long costPerStop;
        public string currentLat = "";
        public string currentLng = "";
        public string currentStop_id = Constants.nullID;
        public string date = "";
        public long driveHomeMiles;
        public long driveHomeTimeMinutes;
        public List<string> driveHomePolylines = [];
        public long expectedDriveHomeArrivalTimestamp = Constants.nullTimestamp;
        public long expectedDriveHomeStartTimestamp = Constants.nullTimestamp;
        public long expectedDriveHomeDurationMinutes;
        public long expectedLoadingDurationMinutes;
        public long expectedLoadingTimestamp = Constants.nullTimestamp;
        public long expectedStartTimestamp = Constants.nullTimestamp;
        public long fuelCost;
        public long fuelEfficiency;
        public bool isPendingCalculation = true;
        public bool isUserModified;
        public long lunchDurationMinutes;
        public long lunchHoursFromStart;
        public string lunchBeforeStop_id = Constants.nullID;
        public Address loadingAddress = new Address();
        public string mobileVersion = "";
        public string overviewPolyline = "";
        public string previousStop_id = Constants.nullID;
        /// <summary>
        /// State treats any value other than started or finished as awaitingStart.
        /// </summary>
        public RouteStatus status;
        public Address startingAddress = new Address();
        public List<Stop> stops = [];
        public long totalCost;
        public long totalDeliveries;
        public long totalInvoices;
        public long totalLargeParts;
        public long totalMiles;
        public long totalPickups;
        public long totalSales;
        public long totalStopsWithPickups;
        public long totalTimeMinutes;
        public string timezoneCode = "";
        public string truckName = "";
        public long version;
        public Stop SelectedStop;
    }
}
