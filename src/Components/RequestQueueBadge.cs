/*
 * Shows the state of a request queue with three icon labels and a count label stacked in one
 * auto-sized grid cell. Each write-only setter stores its value and calls Update, which picks the
 * visible icon and colors every label. Init builds the labels that Update reads, so the
 * constructor runs it first.
 */
namespace MauiRouteApp.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public class RequestQueueBadge : Grid {
	bool _isBusy, _isErrored;
	int _count;

	Label _queueEmptyLabel;
	Label _queueOccupiedLabel;
	Label _queueUploadingLabel;
	Label _countLabel;

	public bool IsBusy {
		set {
			this._isBusy = value;
			this.Update();
		}
	}

	public bool IsErrored {
		set {
			this._isErrored = value;
			this.Update();
		}
	}

	public int Count {
		set {
			this._count = value;
			this.Update();
		}
	}

	public RequestQueueBadge() {
		this.Init();
	}

	public void Init() {
		this.FillAndExpand();

		this._queueEmptyLabel = new Label {
			Text = "\uf058",
			FontFamily = "FontAwesome",
		};

		this._queueOccupiedLabel = new Label {
			Text = "\uf10c",
			FontFamily = "FontAwesome",
		};

		this._queueUploadingLabel = new Label {
			Text = "\uf1ce",
			FontFamily = "FontAwesome",
		};

		foreach (var label in new Label[] { this._queueEmptyLabel, this._queueOccupiedLabel, this._queueUploadingLabel }) {
			label.VerticalOptions = LayoutOptions.FillAndExpand;
			label.HorizontalTextAlignment = TextAlignment.Center;
			label.VerticalTextAlignment = TextAlignment.Center;
			label.TextColor = Colors.White;
			label.FontSize = 35;
			label.LabelSetCustomFont("fontawesome");
		}

		// Only the uploading icon is set to rotate; Update merely shows or hides it.
		this._queueUploadingLabel.RotateForever(1000);

		this._countLabel = new Label {
			VerticalOptions = LayoutOptions.FillAndExpand,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center,
			TextColor = Colors.White,
			FontSize = 10
		};

		this.RowDefinitions = Vtils.RowDefinitions(GridLength.Auto);
		this.ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Auto);

		this.Children.Add(this._queueEmptyLabel);
		this.Children.Add(this._queueOccupiedLabel);
		this.Children.Add(this._queueUploadingLabel);
		this.Children.Add(this._countLabel);

		this.Update();
	}

	void Update() {
		// An error turns every label red, whatever the busy state or count.
		this._queueEmptyLabel.TextColor = this._isErrored ? Colors.Red : Colors.White;
		this._queueOccupiedLabel.TextColor = this._isErrored ? Colors.Red : Colors.White;
		this._queueUploadingLabel.TextColor = this._isErrored ? Colors.Red : Colors.White;
		this._countLabel.TextColor = this._isErrored ? Colors.Red : Colors.White;

		// Busy wins over the count: while busy only the uploading icon shows. Otherwise a count of
		// 0 shows the empty icon and a count above 0 the occupied one. A negative count shows
		// neither.
		this._queueEmptyLabel.IsVisible = !this._isBusy && this._count == 0;
		this._queueOccupiedLabel.IsVisible = !this._isBusy && this._count > 0;
		this._queueUploadingLabel.IsVisible = this._isBusy;
		// The number shows whenever it is positive, even while busy: a count of 3 while busy shows
		// the uploading icon with 3.
		this._countLabel.Text = this._count > 0 ? this._count.ToString() : "";
	}
}
