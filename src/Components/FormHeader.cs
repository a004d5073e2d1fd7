/*
 * Builds a coloured header bar from sections laid out left to right. Each FormHeaderSection pairs
 * a view with a column width and raises Tapped when its view is tapped, and FormHeader.ApplyLayout
 * turns the Sections list into a one-row grid. Sections must be filled before ApplyLayout runs,
 * and later changes appear only after calling it again.
 */
using MauiRouteApp.Datatier;
using MauiRouteApp.Views;
using Colors = MauiRouteApp.Datatier.Colors;

namespace MauiRouteApp.Components;

public class FormHeaderSection
{
	View _view;
	
	public View View
	{
		get => _view;
		// Each assignment adds another tap recognizer to the new view; Tapped is raised with the
		// section as sender and null event args.
		set
		{
			_view = value;
			_view.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Microsoft.Maui.Controls.Command(() => Tapped?.Invoke(this, null)) });
		}
	}

	public EventHandler Tapped;
	
	public static FormHeaderSection CreateIconSection(string text, Thickness? padding = null)
	{
		// Returns null while a RouteSummaryForm is the current page; that null must not reach
		// Sections, because ApplyLayout reads each section's fields.
		if (Application.Current.MainPage is NavigationPage { CurrentPage: RouteSummaryForm }) return null;
		
		var label = new Label
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			Text = text,
			TextColor = Microsoft.Maui.Graphics.Colors.White,
			FontSize = 25,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center,
			FontFamily = "FontAwesome"
		};

		return new FormHeaderSection
		{
			GridLength = GridLength.Auto,
			View = new ContentView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Colors.Primary,
				Padding = padding ?? 10,
				Content =  label
			}
		};
	}

	public static FormHeaderSection CreateTitleSection(string text, TextAlignment horizontalTextAlignment = TextAlignment.Center)
	{
		return new FormHeaderSection
		{
			GridLength = GridLength.Star,
			View = new ContentView
			{
				BackgroundColor = (Color)Application.Current.Resources["Primary"],
				Padding = 10.0,
				Content = new Label
				{
					Text = text,
					TextColor = Microsoft.Maui.Graphics.Colors.White,
					FontSize = Utils.IsLargeDevice() ? 20 : 14,
					HorizontalTextAlignment = horizontalTextAlignment,
					VerticalTextAlignment = TextAlignment.Center
				}
			}
		};
	}
	
	public GridLength GridLength;
}

public class FormHeader : ContentView
{
	public readonly List<FormHeaderSection> Sections = [];
	
	public FormHeader()
	{
		BackgroundColor = Colors.Primary;
	}

	public void ApplyLayout()
	{
		var grid = new Grid
		{
			ColumnSpacing = 0,
			RowSpacing = 0,
			RowDefinitions = Vtils.RowDefinitions(GridLength.Star)
		};

		var columnDefinitions = new ColumnDefinitionCollection();
		// Column i gets the width of section i; for example, icon, title, icon gives Auto, Star,
		// Auto, so the title takes the remaining width.
		foreach (var section in Sections) columnDefinitions.Add(new ColumnDefinition { Width = section.GridLength });
		grid.ColumnDefinitions = columnDefinitions;
		
		var i = 0;
		foreach (var section in Sections)
		{
			var view = section.View;
			grid.Children.Add(view);
			Grid.SetColumn(view, i);
			i++;
		}
		
		Content = Vtils.FillAndExpand(grid);
	}
}
