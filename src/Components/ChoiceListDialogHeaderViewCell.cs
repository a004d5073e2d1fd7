/*
 * Group header cell for the choice dialog: a bold, tail-truncated black label in a one-cell grid
 * whose background matches the dialog's per-platform white.
 */
using MauiRouteApp.Datatier;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace MauiRouteApp.Components
{
	public class ChoiceListDialogHeaderViewCell : ViewCell
	{
		private readonly Label _textLabel;

		public ChoiceListDialogHeaderViewCell()
		{
			_textLabel = new Label
			{
				FontAttributes = FontAttributes.Bold,
				FontSize = Utils.IsLargeDevice() ? 20 : 16,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = Colors.Black
			};

			var grid = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 5,
				Margin = new Thickness(0, 5),
				ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star),
				RowDefinitions = Vtils.RowDefinitions(GridLength.Star)
			};

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				grid.BackgroundColor = Colors.White;
			}
			else
			{
				grid.BackgroundColor = Datatier.Colors.IOSWhite;
			}

			Vtils.GridAddRow(grid, 0, _textLabel);

			View = grid;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			var group = BindingContext as ChoiceListDialogChoiceGroup;
			// Shows the group's name, or nothing when the context is null or not a group.
			_textLabel.Text = group?.GroupName ?? "";
		}
	}
}
