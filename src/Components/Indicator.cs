/*
 * Describes one badge for a list cell: its text, background color, optional font name and the side
 * it sits on. IndicatorViewCell.SetIndicators turns these into views, and FromType builds the two
 * stop-status badges.
 */
namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class Indicator {
	public string Text;
	public Color Color;
	public string FontName;
	/// <summary>
	/// End by default, which IndicatorViewCell places in its right-hand stack.
	/// </summary>
	public LayoutAlignment Side = LayoutAlignment.End;

	public Indicator(string text, Color color) {
		this.Text = text;
		this.Color = color;
	}

	public Indicator(string text, Color color, LayoutAlignment side) {
		this.Text = text;
		this.Color = color;
		this.Side = side;
	}

	public Indicator(string text, Color color, string fontName) {
		this.Text = text;
		this.Color = color;
		this.FontName = fontName;
	}

	public Indicator(string text, Color color, string fontName, LayoutAlignment side) {
		this.Text = text;
		this.Color = color;
		this.FontName = fontName;
		this.Side = side;
	}

	public static Indicator FromType(IndicatorTypes type, params object[] args) {
		switch (type) {
			case IndicatorTypes.stopCancelled:
				return new Indicator("CANCELLED", Colors.Red);
			case IndicatorTypes.stopPostponed:
				return new Indicator("POSTPONED", Colors.Orange);
		}

		// Any other type yields null.
		return null;
	}
}
