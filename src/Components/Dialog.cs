/*
 * Modal overlay for subclasses to fill with their own content. A half-transparent ScrollView
 * covers the page and holds a centred Frame with a title, the subclass's Content and up to two
 * tappable text buttons. Show fills the texts, rebuilds the button row, creates a fresh
 * TaskCompletionSource and makes the overlay visible through Opened. Tapping a button runs the
 * matching hook chain, hides the overlay and completes that task with a Result. IsVisible doubles
 * as the open flag, so calling Show while the dialog is open returns an unsuccessful result at
 * once.
 */
using MauiRouteApp.Datatier;
using Microsoft.Maui.Graphics;
using Grid = Microsoft.Maui.Controls.Grid;
using Colors = MauiRouteApp.Datatier.Colors;

namespace MauiRouteApp.Components;

public abstract class Dialog : ScrollView
{
	protected Microsoft.Maui.Controls.Frame Frame;
	readonly Microsoft.Maui.Controls.ContentView _contentView;
	/// <summary>
	/// Replaced on every accepted Show; only the two result methods complete it, so a caller
	/// awaiting Show waits until one of them runs.
	/// </summary>
	TaskCompletionSource<Result> _completedTaskSource;
	readonly Grid _buttonGrid;
	readonly Microsoft.Maui.Controls.Label _titleLabel;
	readonly Microsoft.Maui.Controls.Label _negativeLabel;
	readonly Microsoft.Maui.Controls.Label _positiveLabel;
	readonly Microsoft.Maui.Controls.ContentView _negativeLabelContainer;
	readonly Microsoft.Maui.Controls.ContentView _positiveLabelContainer;

	/// <summary>
	/// Hides ScrollView.Content, so subclasses set the middle area between title and buttons, while
	/// base.Content stays the Frame assigned at the end of the constructor.
	/// </summary>
	public new View Content
	{
		get => _contentView.Content;
		set => _contentView.Content = value;
	}

	protected Dialog()
	{
		var margin = Utils.IsLargeDevice() ? 20 : 10;
		
		_titleLabel = new Label
		{
			Margin = new Thickness(margin, margin, margin, 5),
			TextColor = Microsoft.Maui.Graphics.Colors.Black,
			FontSize = Utils.IsLargeDevice() ? 20 : 16,
			VerticalTextAlignment = TextAlignment.Center,
			FontAttributes = FontAttributes.Bold
		};
		
		_contentView = new ContentView
		{
			Margin = new Thickness(margin, 5, margin, 0)
		};

		_negativeLabel = new Label
		{
			FontSize = Utils.IsLargeDevice() ? 20 : 16,
			TextColor = Colors.Primary,
			HorizontalTextAlignment = TextAlignment.Start
		};

		_positiveLabel = new Label
		{
			FontSize = Utils.IsLargeDevice() ? 20 : 16,
			TextColor = Colors.Primary,
			HorizontalTextAlignment = TextAlignment.End
		};

		_negativeLabelContainer = new ContentView
			{ Content = _negativeLabel, HorizontalOptions = LayoutOptions.FillAndExpand };
		
		_positiveLabelContainer = new ContentView
		{
			Content = _positiveLabel,
			HorizontalOptions = LayoutOptions.FillAndExpand
		};

		_negativeLabelContainer.GestureRecognizers.Add(new TapGestureRecognizer
		{
			Command = new Microsoft.Maui.Controls.Command(ReturnNegativeResult)
		});
		
		_positiveLabelContainer.GestureRecognizers.Add(new TapGestureRecognizer
		{
			Command = new Microsoft.Maui.Controls.Command(ReturnPositiveResult)
		});
		
		BackgroundColor = new Color(0, 0, 0, .5f);
		IsVisible = false;

		// Top padding of 1 and column spacing of 1 let the grid's own background show as thin
		// lines above and between the buttons; Show paints that background only on iOS.
		_buttonGrid = new Grid
		{
			Padding = new Thickness(0, 1, 0, 0),
			RowSpacing = 0,
			ColumnSpacing = 1,
			Margin = 0,
			BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
			ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star, GridLength.Star),
			RowDefinitions = Vtils.RowDefinitions(GridLength.Star)
		};

		Vtils.GridAddRow(_buttonGrid, 0, _negativeLabelContainer, _positiveLabelContainer);
		
		Frame = new Microsoft.Maui.Controls.Frame
		{
			Content = new StackLayout
			{
				Spacing = 0,
				Padding = 0,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					_titleLabel,
					_contentView,
					_buttonGrid
				}
			},
			HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
			VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
			Margin = Utils.IsLargeDevice() ? 60 : 15,
			Padding = 0,
			IsClippedToBounds = true,
			WidthRequest = 400
		};

		// Every non-Android platform takes the else branch, which fills the button containers so
		// only the 1-unit gaps show the outline colour.
		if (DeviceInfo.Platform == DevicePlatform.Android)
		{
			_negativeLabel.HorizontalOptions = LayoutOptions.Start;
			_positiveLabel.HorizontalOptions = LayoutOptions.End;
			_negativeLabel.Margin = new Thickness(margin, margin, margin, margin);
			_positiveLabel.Margin = new Thickness(margin, margin, margin, margin);
			_titleLabel.HorizontalTextAlignment = TextAlignment.Start;
			Frame.CornerRadius = 3;
			Frame.HasShadow = true;
			Frame.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
		}
		else
		{
			_negativeLabelContainer.BackgroundColor = Colors.IOSWhite;
			_positiveLabelContainer.BackgroundColor = Colors.IOSWhite;
			_negativeLabel.HorizontalOptions = LayoutOptions.Center;
			_positiveLabel.HorizontalOptions = LayoutOptions.Center;
			_negativeLabel.Margin = new Thickness(0, margin, 0, margin);
			_positiveLabel.Margin = new Thickness(0, margin, 0, margin);
			_titleLabel.HorizontalTextAlignment = TextAlignment.Center;
			Frame.CornerRadius = 10;
			Frame.HasShadow = false;
			Frame.BackgroundColor = Colors.IOSWhite;
		}

		base.Content = Frame;
	}

	protected virtual void Accepted()
	{
	}

	protected virtual void Cancelled()
	{
	}

	protected virtual void Closed()
	{
		IsVisible = false;
	}

	protected virtual void Closing()
	{
	}

	/// <summary>
	/// Runs Cancelled, then Closing, hides the overlay, completes the task with Successful false
	/// and a null Value, then runs Closed, so Closing always runs before the caller sees the
	/// result.
	/// </summary>
	protected void ReturnNegativeResult()
	{
		Cancelled();
		Closing();
		IsVisible = false;
		_completedTaskSource.TrySetResult(new Result { Successful = false });
		Closed();
	}

	protected void ReturnPositiveResult()
	{
		Accepted();
		Closing();
		IsVisible = false;
		// GetValue is evaluated here, after Accepted and Closing, so the value reflects whatever
		// those hooks left behind.
		_completedTaskSource.TrySetResult(new Result { Successful = true, Value = GetValue() });
		Closed();
	}

	/// <summary>
	/// Overrides must call the base, because this is where the overlay becomes visible and Show
	/// reads IsVisible as the open flag.
	/// </summary>
	protected virtual void Opened()
	{
		IsVisible = true;
	}

	protected virtual void Opening()
	{
	}

	protected abstract object GetValue();

	public Task<Result> Show(string title, string cancel, string accept)
	{
		// Returns a completed unsuccessful result and leaves the open dialog and its pending task
		// untouched.
		if (IsVisible) return Task.FromResult(new Result { Successful = false });

		Opening();

		_titleLabel.Text = title ?? "";
		_negativeLabel.Text = cancel ?? "";
		_positiveLabel.Text = accept ?? "";

		// Whitespace-only texts count as absent: the label still gets the text, but its container
		// is hidden and left out of the grid.
		var cancelAdded = !string.IsNullOrWhiteSpace(cancel);
		var acceptAdded = !string.IsNullOrWhiteSpace(accept);

		_negativeLabelContainer.IsVisible = cancelAdded;
		_positiveLabelContainer.IsVisible = acceptAdded;

		// Because | binds tighter than &&, this means (cancelAdded | acceptAdded) && iOS: only iOS
		// gives the outline colour, and only when a button is shown.
		_buttonGrid.BackgroundColor = cancelAdded | acceptAdded && DeviceInfo.Platform == DevicePlatform.iOS
			? Colors.IOSOutline
			: Microsoft.Maui.Graphics.Colors.Transparent;

		// The row is rebuilt with one star column per present button; for example, cancel "No"
		// with accept null gives one column holding only the negative container. With neither
		// button the grid is empty, and the task completes only if a subclass calls a result
		// method itself.
		_buttonGrid.Children.Clear();
		if (cancelAdded && acceptAdded)
		{
			_buttonGrid.ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star, GridLength.Star);
			Vtils.GridAddRow(_buttonGrid, 0, _negativeLabelContainer, _positiveLabelContainer);
		}
		else if (cancelAdded)
		{
			_buttonGrid.ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star);
			Vtils.GridAddRow(_buttonGrid, 0, _negativeLabelContainer);
		}
		else if (acceptAdded)
		{
			_buttonGrid.ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star);
			Vtils.GridAddRow(_buttonGrid, 0, _positiveLabelContainer);
		}

		var contentWidth = Content.Width;
		var titleWidth = _titleLabel.Width;

		// Created after the hooks and layout and just before Opened, so the overlay never becomes
		// visible without a new pending task.
		_completedTaskSource = new TaskCompletionSource<Result>();

		Opened();

		return _completedTaskSource.Task;
	}

	public class Result
	{
		public bool Successful;
		public object Value;
	}
}
