namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiRouteApp.Datatier.Fonts;

public class IndicatorView : ContentView {
	readonly Label _label;

	public IndicatorView() {
		this._label = new Label {
			FontSize = FontHelper.GetNamedFontSize(NamedSize.Medium),
			VerticalTextAlignment = TextAlignment.Center,
		};
		this.Content = this._label;
	}

	public string Text {
		get => this._label.Text;

		set {
			this._label.Text = value;
		}
	}

	/// <summary>
	/// Hides the ContentView member so the colour reaches the inner label rather than the
	/// container.
	/// </summary>
	public new Color TextColor {
		get => this._label.TextColor;

		set {
			this._label.TextColor = value;
		}
	}

	/// <summary>
	/// Write-only; sets the label's font through LabelSetCustomFont. IndicatorViewCell sets it only
	/// for an indicator that names a font, and otherwise clears the label's font itself.
	/// </summary>
	public string FontName {
		set => this._label.LabelSetCustomFont(value);
	}
}
