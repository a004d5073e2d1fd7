/*
 * A frame around a label that passes its text and font properties through to the label and works
 * as a button through a tap recognizer.
 */
namespace MauiRouteApp.Components;

using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class PaddingButton : Frame {
	Label _label;

	public string Text {
		set => this._label.Text = value;

		get => this._label.Text;
	}

	public Color TextColor {
		set => this._label.TextColor = value;

		get => this._label.TextColor;
	}

	public double FontSize {
		set => this._label.FontSize = value;

		get => this._label.FontSize;
	}

	public string FontFamily {
		set => this._label.FontFamily = value;

		get => this._label.FontFamily;
	}

	/// <summary>
	/// A plain delegate field, not an event: assigning it replaces any earlier handler, and a tap
	/// while it is null does nothing.
	/// </summary>
	public EventHandler Clicked;

	public PaddingButton() {
		this._label = new Label();

		this.GestureRecognizers.Add(new TapGestureRecognizer {
			Command = new Command(() => {
				this.Clicked?.Invoke(this, new EventArgs());
			})
		});

		this.Content = this._label;
		this.HasShadow = false;
	}
}
