/*
 * Shows the current route's stops as a list bracketed by a start entry and an end entry, and
 * passes per-stop actions out through events. Update copies App.CurrentRoute.stops and adds the
 * two marker stops. It keeps that list in _stops and binds one StopWrapper per entry, carrying its
 * position, to _listView. OnAppearing calls Update, finds the wrapper for the route's next stop
 * and scrolls to it on the dispatcher. StopWrapper turns each stop's canceled and postponed state,
 * plus the route's next stop, into the flags that decide which buttons a row shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Messages;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Extensions;

namespace MauiRouteApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteDetailsForm : ContentPage
    {
		public event EventHandler Back;

		// Define the event arguments class
		public class StopIdEventArgs : EventArgs
		{
			/// <summary>
			/// The private setter fixes the id once the constructor has set it.
			/// </summary>
			public string StopId { get; private set; }

			public StopIdEventArgs(string stopId)
			{
				StopId = stopId;
			}
		}

		// Define the event delegate
		public event EventHandler<StopIdEventArgs> EditStop;

		/// <summary>
		/// Unlike the other events, subscribers to this one return a Task.
		/// </summary>
		public delegate Task HeadToStopEventHandler(object sender, StopIdEventArgs e);
		public event HeadToStopEventHandler HeadToStop;
		public event EventHandler<StopIdEventArgs> UncancelStop;
		public event EventHandler<PostponeStopRequest> PostponeStopReq;

		/// <summary>
		/// Holds the marker-bracketed list from the last Update, so HandleRenderViewCell can tell a
		/// stop's position; before any Update it is empty.
		/// </summary>
		private List<Stop> _stops = new List<Stop>();

		public RouteDetailsForm()
        {
			InitializeComponent();
        }

		private void HandleBackButtonClicked(object? sender, EventArgs e)
		{
			Back?.Invoke(this, new EventArgs());
		}

		private void HandleEditStop(object? sender, StopIdEventArgs e)
		{
			System.Console.WriteLine("EditStop event triggered for StopId: " + e.StopId);
			EditStop?.Invoke(this, e);
		}

		/// <summary>
		/// Opens a StopDetailsForm directly instead of raising HeadToStop, and assigns SelectedStop
		/// only after Show has been called.
		/// </summary>
		private void HandleHeadToStop(object? sender, StopIdEventArgs e)
		{
			StopDetailsForm sdForm = new StopDetailsForm();
			sdForm.Show();
			sdForm.SelectedStop = e.StopId;
		}

		private void HandleUncancelStop(object? sender, StopIdEventArgs e)
		{
			UncancelStop?.Invoke(this, e);
		}

		private void HandleRenderViewCell(Stop stop, RouteDetailsViewCell cell)
		{
			// A stop not found in _stops gives -1 and takes the last branch. With three route
			// stops, _stops has five entries, and indexes 0 and 4 both receive the route's
			// starting address.
			var currentStopIndex = _stops.IndexOf(stop);
			var route = App.CurrentRoute;
			if (currentStopIndex == 0)
			{
				cell.Update(stop, route.startingAddress);	
			}
			else if (currentStopIndex == _stops.Count - 1)
			{
				cell.Update(stop, route.startingAddress);	
			}
			else 
			{
				cell.Update(stop, stop.customerAddress);
			}
		}

        public void Update()
        {
            Console.WriteLine("Updating RouteDetailsForm");

            // Check if CurrentRoute is null and exit if it is
            if (App.CurrentRoute == null)
            {
                Console.WriteLine("App.CurrentRoute is null, returning early");
                return;
            }

            // Cache the current route to avoid multiple calls to App.CurrentRoute
            var route = App.CurrentRoute;
            Console.WriteLine($"Current route: {route}");

            // Create a copy of the route's stops
            var stops = new List<Stop>(App.CurrentRoute.stops);
            Console.WriteLine($"Initial stops count: {stops.Count}");

            // Add the start and end stops
            stops.Insert(0, new Stop { _id = Constants.startingStopID });
            stops.Add(new Stop { _id = Constants.endingStopID });
            Console.WriteLine($"Stops count after adding starting and ending stops: {stops.Count}");

            // Store the stops
            _stops = stops;

            // Reset ItemsSource to ensure it grows with the list
            _listView.ItemsSource = null;
            var stopWrappers = new List<StopWrapper>();
            int stopIndex = 0;
            foreach (var stop in stops)
            {
                // Each wrapper keeps its position: with three route stops, 0 is the start marker,
                // 1 to 3 are real stops and 4 is the end marker.
                stopWrappers.Add(new StopWrapper(stop, stopIndex));
                stopIndex++;
            }
            _listView.ItemsSource = stopWrappers;

            // These totals are only written to the console.
            int finishedCount = route.TotalStopsFinished;
            int postponedCount = route.TotalStopsPostponed;
            int stopsCount = route.TotalStops;

            Console.WriteLine($"Finished count: {finishedCount}, Postponed count: {postponedCount}, Total count: {stopsCount}");

            Console.WriteLine("RouteDetailsForm updated");
        }

        private async Task ScrollToIndexSafe(CollectionView cv, int targetIndex)
        {
            if (cv.ItemsSource == null) return;

            // Jump to a nearby item first
            int jumpIndex = Math.Max(0, targetIndex - 2);
            cv.ScrollTo(jumpIndex, position: ScrollToPosition.Start, animate: false);

            // Sixteen milliseconds is roughly one frame at 60 Hz.
            await Task.Delay(16); // wait for layout to settle

            // Now do the smooth animated scroll
            cv.ScrollTo(targetIndex, position: ScrollToPosition.Start, animate: true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Update();
            // An empty id when there is no route or no next stop, so no wrapper is expected to
            // match and no scroll happens.
            string nextStopId = App.CurrentRoute?.NextStop?._id ?? "";
            int nextStopIndex = -1;
            // If Update returned early because the route was null, ItemsSource keeps whatever it
            // held before, possibly null, and the scroll is skipped.
            if (_listView.ItemsSource is List<StopWrapper> stopList)
            {
                nextStopIndex = stopList.FindIndex(wrapper => wrapper._stop._id == nextStopId);
            }

            if (nextStopIndex > -1)
            {
                // Dispatching defers the scroll until after OnAppearing returns.
                Dispatcher.Dispatch(async () =>
                {
                    await Task.Yield(); // Lets layout settle first
                    await ScrollToIndexSafe(_listView, nextStopIndex);
                });
            }
        }
    }

    /// <summary>
    /// Row model for _listView. Each property is computed on read from the wrapped stop, its
    /// position, or App.CurrentRoute.
    /// </summary>
    public class StopWrapper
    {
        private int _stopIndex;
        public Stop _stop;

        public StopWrapper(Stop stop, int stopIndex)
        {
            _stop = stop;
            _stopIndex = stopIndex;
        }

        public string NextStopId
        {
            // Re-read on every access, so the flags follow whichever route is current when the
            // binding evaluates.
            get { return App.CurrentRoute?.NextStop?._id ?? ""; }
        }

        public bool IsStart
        {
            get { return _stop._id == Constants.startingStopID; }
        }

        public bool IsEnd
        {
            get { return _stop._id == Constants.endingStopID; }
        }

        public bool IsLunch
        {
            get { return _stop._id == Constants.lunchStopID; }
        }

        public bool IsStop
        { 
            // Lunch stops count as stops here.
            get { return !IsStart && !IsEnd; }
        }

        public bool IsNextStop
        {
            // Only the one uncanceled real stop whose id equals the route's next stop id
            // qualifies.
            get { return IsStop && !_stop.isCanceled && NextStopId == _stop._id; }
        }

        public bool ShowDepartButton
        { 
            get 
            {
                // && binds tighter than ||, so this is true for the next stop, for any postponed
                // stop that is not canceled, and for the end marker.
                return IsNextStop || _stop.isPostponed && !_stop.isCanceled || IsEnd;
            }
        }

        public bool ShowPostponeButton
        { 
            get { return IsNextStop; }
        }

        public bool UncancelButton
        {
            get { return _stop.isCanceled; }
        }

        public bool ShowCancelStopButton
        {
            get { return IsNextStop || _stop.isPostponed && !_stop.isCanceled; }
        }

        public bool ShowEditButton
        {
            get { return _stop.isPostponed; }
        }

        public bool ShowStopNumber
        {
            // With three route stops, positions 1 to 3 show a number, while the start (0) and end
            // (4) markers do not.
            get { return _stopIndex > 0 && _stopIndex <= App.CurrentRoute.stops.Count; }
        }

        public int StopNumber
        {
            get
            {
                return _stopIndex;
            }
        }

        public bool StopHasCompleted
        {
            get
            {
                return _stop.HasCompleted;
            }
        }

        public string CustomerName
        {
            get
            {
                return _stop.customerName;
            }
        }

        public string CustomerPhone
        {
            get
            {
                return Formatters.FormatPhone(_stop.customerPhone);
            }
        }

        public bool IsPostponed
        {
            get
            {
                return _stop.isPostponed;
            }
        }

        public bool IsCanceled
        {
            get
            {
                return _stop.isCanceled;
            }
        }

        public bool HasNotes
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Notes);
            }
        }

        public string Notes
        {
            get
            {
                // Only the first order's notes are shown; a stop with no orders yields an empty
                // string.
                Order? order = _stop.orders.FirstOrDefault();
                return order?.notes ?? "";
            }
        }

        public string CustomerAddress
        {
            get
            {
                // Formatted for the current locale on every read.
                return Formatters.FormatAddress(_stop.customerAddress, true, Locales.GetCurrentLocaleCode());
            }
        }
    }
}
