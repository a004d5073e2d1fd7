/*
 * A black panel, hidden at first, that holds a RouteMap showing the user's location and a close
 * button in the top-left corner. Setting IsVisible shows it, and the close button hides it,
 * leaving the map's contents as they were.
 */
namespace MauiRouteApp.Components;

using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

public class RouteMapOverlay : AbsoluteLayout {
	public RouteMap RouteMap {
		get;
	}

	public RouteMapOverlay() : base() {
		this.RouteMap = new RouteMap() {
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			IsShowingUser = true,
		}.AbsoluteFill<RouteMap>();

		this.Children.Add(this.RouteMap);

		var closeButton = new IconButton("\uf00d", Colors.Black) {
			HorizontalOptions = LayoutOptions.Start,
			VerticalOptions = LayoutOptions.Start,
		};
		closeButton.Label.FontSize = 40;
		closeButton.Clicked += (object sender, EventArgs args) => {
			this.IsVisible = false;
		};
		this.Children.Add(closeButton);

		AbsoluteLayout.SetLayoutBounds(closeButton, new Rect(0d,0d,60d,60d));
		// Only the position is proportional, so (0,0) pins the button to the top-left while its 60
		// by 60 size stays absolute.
		AbsoluteLayout.SetLayoutFlags(closeButton, AbsoluteLayoutFlags.PositionProportional);

		this.BackgroundColor = new Color(0, 0, 0, 1);
		this.IsVisible = false;
	}
}
