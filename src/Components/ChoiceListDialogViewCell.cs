/*
 * Renders one choice of a choice list as a row: a switch in an auto-sized column beside a bold,
 * tail-truncated label filling the rest. When the cell gets a new binding context, it copies the
 * choice's selected state and text into the controls. It then binds both controls two-way to
 * Selected and Text, so toggling the switch writes back into the bound object. ShowSwitch lets the
 * owner hide the switch and show the text alone.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiRouteApp;

namespace MauiRouteApp.Components
{
        public class ChoiceListDialogViewCell : ViewCell
        {
            readonly Switch _selectedSwitch;
            readonly Label _textLabel;

            public ChoiceListDialogViewCell()
            {
                _selectedSwitch = new Switch();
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
                    ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Auto, GridLength.Star),
                    RowDefinitions = Vtils.RowDefinitions(GridLength.Star)
                };

                Vtils.GridAddRow(grid, 0, _selectedSwitch, _textLabel);

                View = grid;
            }

            public void ShowSwitch(bool show)
            {
                _selectedSwitch.IsVisible = show;
            }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                var choice = BindingContext as ChoiceListDialogChoice;
                // Anything other than a ChoiceListDialogChoice, including null, leaves the switch
                // off and the label empty instead of keeping a recycled row's old values.
                _selectedSwitch.IsToggled = choice?.Selected ?? false;
                _textLabel.Text = choice?.Text ?? "";

                _selectedSwitch.SetBinding(Switch.IsToggledProperty, "Selected", BindingMode.TwoWay);
                _textLabel.SetBinding(Label.TextProperty, "Text", BindingMode.TwoWay);
            }
        }
}
