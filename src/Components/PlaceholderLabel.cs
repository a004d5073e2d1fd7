/*
 * A label that shows placeholder text, in its own color, whenever its text is null or empty. Text
 * and TextColor hide the base properties and keep the wanted values in fields. Every setter calls
 * UpdateActualText, which writes whichever pair applies to the base label.
 */
namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class PlaceholderLabel : Label {
	private string _placeholderText = "";
	private string _text = "";

	public string PlaceholderText {
		get => this._placeholderText;

		set {
			this._placeholderText = value;
			this.UpdateActualText();
		}
	}
	private Color _placeholderTextColor;

	public Color PlaceholderTextColor {
		get => this._placeholderTextColor;

		set {
			this._placeholderTextColor = value;
			this.UpdateActualText();
		}
	}
	private Color _textColor;

	public new Color TextColor {
		get => this._textColor;

		set {
			this._textColor = value;
			this.UpdateActualText();
		}
	}

	public new string Text {
		get => this._text;

		set {
			this._text = value;
			this.UpdateActualText();
		}
	}

	public PlaceholderLabel() : base() {
		this.TextColor = Colors.Black;
		// With no placeholder color set, the base color becomes null whenever the text is empty.
		this._placeholderTextColor = null;
	}

	private void UpdateActualText() {
		if (string.IsNullOrEmpty(this._text)) {
			base.TextColor = this._placeholderTextColor;
			base.Text = this._placeholderText;
		} else {
			base.TextColor = this._textColor;
			base.Text = this._text;
		}
	}
}
