/*
 * A one-unit line, horizontal at the bottom of its space by default or vertical at its end, light
 * grey unless a color is given.
 */
namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class Separator : BoxView {
	/// <summary>
	/// Saturation 0 makes the hue irrelevant, and lightness 0.75 gives a light grey.
	/// </summary>
	static readonly Color DefaultColor = Color.FromHsla(1, 0, 75 / 100.0, 1);

	public Separator(Color color = null, bool isVertical = false) {
		this.BackgroundColor = color ?? DefaultColor;
		this.HorizontalOptions = isVertical ? LayoutOptions.End : LayoutOptions.FillAndExpand;
		this.VerticalOptions = isVertical ? LayoutOptions.FillAndExpand : LayoutOptions.End;

		if (isVertical) {
			this.WidthRequest = 1;
		} else {
			this.HeightRequest = 1;
		}
	}
}
