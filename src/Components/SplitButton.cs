/*
 * A two-part toggle: two equal-width buttons in a grid inside a rounded border, where a tap marks
 * one side selected and the other not. Taps go through OnTapTheButton, which sets both selection
 * properties and then SelectedText. The property-changed callbacks recolour both buttons through
 * SetSelectedState and raise SelectedTextChanged, and OnTapTheButton raises it again afterwards.
 * The text properties push their values straight onto the inner buttons. The constructor reads
 * colours from the first merged application resource dictionary, so those resources must be loaded
 * before the control is created.
 */
using System.Linq;
using Microsoft.Maui.Graphics;

namespace MauiRouteApp.Components;

internal class SplitButton : ContentView
{
    public static readonly BindableProperty LeftButtonTextProperty =
        BindableProperty.Create(nameof(LeftButtonText), typeof(string), typeof(SplitButton), defaultValue: null,
            propertyChanged: OnLeftButtonPropertyChanged);

    public static readonly BindableProperty RightButtonTextProperty =
        BindableProperty.Create(nameof(RightButtonText), typeof(string), typeof(SplitButton), defaultValue: null,
            propertyChanged: OnRightButtonPropertyChanged);

    /// <summary>
    /// The two selection properties are separate bindables, and each change callback sets both
    /// buttons, so the last one changed decides which side looks selected.
    /// </summary>
    public static readonly BindableProperty LeftButtonIsSelectedProperty =
        BindableProperty.Create(nameof(LeftButtonIsSelected), typeof(bool), typeof(SplitButton), false,
            propertyChanged: OnLeftButtonIsSelectedPropertyChanged);

    public static readonly BindableProperty RightButtonIsSelectedProperty =
        BindableProperty.Create(nameof(RightButtonIsSelected), typeof(bool), typeof(SplitButton), false,
            propertyChanged: OnRightButtonIsSelectedPropertyChanged);

    private readonly Button LeftButton;
    private readonly Button RightButton;
    private readonly ResourceDictionary Colors;

    public string LeftButtonText
    {
        get => this.GetValue(LeftButtonTextProperty) as string;
        set => this.SetValue(LeftButtonTextProperty, value);
    }

    public string RightButtonText
    {
        get => this.GetValue(RightButtonTextProperty) as string;
        set => this.SetValue(RightButtonTextProperty, value);
    }

    public bool? LeftButtonIsSelected
    {
        get => (bool?)this.GetValue(LeftButtonIsSelectedProperty);
        set => this.SetValue(LeftButtonIsSelectedProperty, value);
    }

    public bool? RightButtonIsSelected
    {
        get => (bool?)this.GetValue(RightButtonIsSelectedProperty);
        set => this.SetValue(RightButtonIsSelectedProperty, value);
    }

    /// <summary>
    /// A plain property, not a bindable one. Within this class only OnTapTheButton sets it, after
    /// both selection properties, so handlers raised from the property callbacks still see the
    /// previous text.
    /// </summary>
    public string SelectedText { get; set; }

    public event EventHandler SelectedTextChanged;

    public static void OnLeftButtonPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        (bindable as SplitButton).LeftButton.Text = newValue as string;
    }
    public static void OnRightButtonPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        (bindable as SplitButton).RightButton.Text = newValue as string;
    }

    /// <summary>
    /// MAUI runs this only when the stored value actually changes. Setting the value to false gives
    /// the right button the selected look.
    /// </summary>
    public static void OnLeftButtonIsSelectedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is SplitButton splitButton && newValue is bool)
        {
            bool isSelected = (bool)newValue;

            splitButton.SetSelectedState(splitButton.LeftButton, isSelected);
            splitButton.SetSelectedState(splitButton.RightButton, !isSelected);

            splitButton.SelectedTextChanged?.Invoke(splitButton, new());
        }
    }

    public static void OnRightButtonIsSelectedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is SplitButton splitButton && newValue is bool)
        {
            bool isSelected = (bool)newValue;

            splitButton.SetSelectedState(splitButton.LeftButton, !isSelected);
            splitButton.SetSelectedState(splitButton.RightButton, isSelected);

            splitButton.SelectedTextChanged?.Invoke(splitButton, new());
        }
    }

    public SplitButton()
    {
        // Colours come from the first merged dictionary, which must contain the keys buttonPrimary
        // and White, or the indexer throws.
        Colors = Application.Current.Resources.MergedDictionaries.FirstOrDefault();
        var primaryPurpleColor = Colors["buttonPrimary"] as Color;
        var whiteColor = Colors["White"] as Color;

        // The Command lambda reads LeftButton only when tapped, by which time the assignment has
        // finished, so the self-reference works.
        LeftButton = new Button
        {
            CornerRadius = 0,
            BackgroundColor = whiteColor,
            Command = new Command(() => OnTapTheButton(LeftButton, new())),
            TextColor = primaryPurpleColor,
        };

        RightButton = new Button
        {
            CornerRadius = 0,
            BackgroundColor = whiteColor,
            Command = new Command(() => OnTapTheButton(RightButton, new())),
            TextColor = primaryPurpleColor,
        };

        // The grid background shows through the 2-unit column gap and draws a divider line in the
        // primary colour between the two white buttons.
        Grid component = new()
        {
            ColumnDefinitions = new()
            {
                new(GridLength.Star),
                new(GridLength.Star)
            },
            ColumnSpacing = 2,
            BackgroundColor = primaryPurpleColor
        };

        Grid.SetColumn(LeftButton, 0);
        Grid.SetColumn(RightButton, 1);

        component.Add(LeftButton);
        component.Add(RightButton);

        // The border draws a 1-unit rounded outline with 10-unit corners in the primary colour
        // around the grid.
        Content = new Border
        {
            Stroke = primaryPurpleColor,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(10, 10, 10, 10)
            },
            Content = component
        };
    }

    /// <summary>
    /// The raise at the end covers taps that change neither property, such as tapping the selected
    /// side again. On a first tap of the left side, when both properties are false, the left
    /// callback raises the event and this method raises it a second time.
    /// </summary>
    void OnTapTheButton(object sender, EventArgs e)
    {
        var selectedButton = sender as Button;

        if (selectedButton != null)
        {
            // Any Button other than LeftButton is treated as the right side.
            if (selectedButton == LeftButton)
            {
                LeftButtonIsSelected = true;
                RightButtonIsSelected = false;
                SelectedText = LeftButton.Text;
            }
            else
            {
                LeftButtonIsSelected = false;
                RightButtonIsSelected = true;
                SelectedText = RightButton.Text;
            }

            SelectedTextChanged?.Invoke(this, new());
        }
    }

    /// <summary>
    /// Colours are looked up by resource key on each call, not reused from the dictionary the
    /// constructor read.
    /// </summary>
    private void SetSelectedState(Button button, bool isSelected)
    {
        Color primaryPurpleColor = ColorsExtensions.FromResource("buttonPrimary");
        Color whiteColor = ColorsExtensions.FromResource("White");

        if (isSelected)
        {
            button.BackgroundColor = primaryPurpleColor;
            button.TextColor = whiteColor;
        }
        else
        {
            button.BackgroundColor = whiteColor;
            button.TextColor = primaryPurpleColor;
        }
    }
}
