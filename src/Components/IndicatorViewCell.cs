/*
 * A list cell that lays rows of colored badges over content supplied by the caller. The content
 * and two horizontal badge stacks share one grid cell, so the stacks sit across the top of the
 * content, one on the left and one on the right. SetIndicators first returns the current badge
 * views to a per-cell pool, then refills the stacks from it. It picks black or white text from
 * each badge's color.
 */
namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class IndicatorViewCell : ViewCell {
	readonly ObjectFactory<IndicatorView> _indicatorViewFactory;
	readonly ContentView _contentView;
	readonly StackLayout _leftIndicatorStackLayout;
	readonly StackLayout _rightIndicatorStackLayout;

	/// <summary>
	/// Hides ViewCell.View: setting it swaps only the inner content, leaving the grid and badge
	/// stacks as the cell's real view.
	/// </summary>
	public new View View {
		get => this._contentView.Content;

		set {
			this._contentView.Content = value;
		}
	}

	public IndicatorViewCell() {
		this._indicatorViewFactory = new ObjectFactory<IndicatorView>(() => {
			return new IndicatorView();
		});

		this._contentView = new ContentView();

		this._leftIndicatorStackLayout = new StackLayout {
			Spacing = 5,
			Margin = 5,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.Start,
			Orientation = StackOrientation.Horizontal,
		};

		this._rightIndicatorStackLayout = new StackLayout {
			Spacing = 5,
			Margin = 5,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Start,
			Orientation = StackOrientation.Horizontal,
		};

		var wrapper = new Grid {
			ColumnSpacing = 0,
			RowSpacing = 0,
			ColumnDefinitions = Vtils.ColumnDefinitions(
				GridLength.Star
			),
			RowDefinitions = Vtils.RowDefinitions(
				GridLength.Star
			),
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand
		};

		// Later children draw above earlier ones, so adding the stacks after the content keeps the
		// badges on top.
		wrapper.Children.Add(this._contentView);
		wrapper.Children.Add(this._leftIndicatorStackLayout);
		wrapper.Children.Add(this._rightIndicatorStackLayout);

		base.View = wrapper;
	}

	public void ClearIndicators() {
		// Views go back to the pool before the stacks are cleared, since after Clear they can no
		// longer be reached.
		foreach (var child in this._leftIndicatorStackLayout.Children) {
			this._indicatorViewFactory.Put(child as IndicatorView);
		}

		foreach (var child in this._rightIndicatorStackLayout.Children) {
			this._indicatorViewFactory.Put(child as IndicatorView);
		}

		this._leftIndicatorStackLayout.Children.Clear();
		this._rightIndicatorStackLayout.Children.Clear();
	}

	public void SetIndicators(params Indicator[] indicators) {
		this.ClearIndicators();

		foreach (var indicator in indicators) {
			// Weighted brightness from 0 to 1: red (1,0,0) gives 0.3 and so white text, while
			// yellow (1,1,0) gives 0.89 and so black text.
			var brightness = indicator.Color.Red * 0.3 + indicator.Color.Green * 0.59 + indicator.Color.Blue * 0.11;
			var color = brightness < 0.75 ? Colors.White : Colors.Black;

			if (indicator.Color == Colors.Transparent) {
				color = Colors.Black;
			}

			var indicatorView = this._indicatorViewFactory.Get();

			// A pooled view may carry the font of an earlier indicator, so one that names none
			// gets the default font back.
			if (!string.IsNullOrEmpty(indicator.FontName)) {
				indicatorView.FontName = indicator.FontName;
			} else {
				((Label)indicatorView.Content).FontFamily = null;
			}

			indicatorView.Text = indicator.Text;
			indicatorView.TextColor = color;

			// Only Start goes left; every other side goes right.
			var stackBase = indicator.Side == LayoutAlignment.Start ? this._leftIndicatorStackLayout : this._rightIndicatorStackLayout;

			indicatorView.BackgroundColor = indicator.Color;
			stackBase.Children.Add(indicatorView);
		}
	}
}
