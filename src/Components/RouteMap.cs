/*
 * A map that holds a route's coordinates and the stroke and fill settings for drawing it as a
 * polyline. Reset clears both the coordinates and the pins.
 */
namespace MauiRouteApp.Components;

using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using MauiRouteApp.Datatier;
using Datatier = MauiRouteApp.Datatier;

public class RouteMapPolylineOptions {
	public Color StrokeColor;
	public Color FillColor;
	public float Alpha;
	public float LineWidth;
}

public class RouteMap : Map {
	public ObservableCollection<Location> RouteCoordinates;
	public RouteMapPolylineOptions PolylineOptions;

	public RouteMap() : base() {
		this.RouteCoordinates = new ObservableCollection<Location>();
		// Every new map starts with these settings; callers may replace the whole object.
		this.PolylineOptions = new RouteMapPolylineOptions() {
			StrokeColor = Datatier.Colors.PrimaryDark,
			FillColor = Datatier.Colors.Primary,
			Alpha = 1f,
			LineWidth = 3f
		};
	}

	public void Reset() {
		this.RouteCoordinates.Clear();
		this.Pins.Clear();
	}
}
