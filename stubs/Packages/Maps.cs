// Stand-in for the Microsoft.Maui.Controls.Maps package (no registry here serves it): only the
// members the app calls. Not a map renderer: a plain control that holds its pins and its region.
using System.Collections.ObjectModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Maps
{
    public readonly struct Distance
    {
        const double MetersPerMile = 1609.344;

        Distance(double meters) => Meters = meters;

        public double Meters { get; }
        public double Kilometers => Meters / 1000;
        public double Miles => Meters / MetersPerMile;

        public static Distance FromMeters(double meters) => new(meters);
        public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
        public static Distance FromMiles(double miles) => new(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        public MapSpan(Location center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Location Center { get; }
        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Location center, Distance radius) => new(center, radius);
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public enum PinType { Generic, Place, SavedPin, SearchResult }

    public class Pin
    {
        public PinType Type { get; set; }
        public Location Location { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }
    }

    public class Map : View
    {
        public static readonly BindableProperty IsShowingUserProperty =
            BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        /// <summary>Null until the first MoveToRegion.</summary>
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            // VisibleRegion changes at once here. In MAUI, MoveToRegion hands the span to the map
            // handler, and VisibleRegion changes only when the platform map reports the region it
            // now shows.
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
            OnPropertyChanged(nameof(VisibleRegion));
        }
    }
}
