/*
 * Single-line text prompt: an Entry is the dialog content, Show pre-fills its text, and an
 * accepted result's Value is the entry text, read after Closing has unfocused it.
 */
using MauiRouteApp.Datatier;

namespace MauiRouteApp.Components;

public class EntryDialog : Dialog
{
	readonly Entry _inputEntry;

	public EntryDialog()
	{
		_inputEntry = new Entry();
		if (DeviceInfo.Platform == DevicePlatform.iOS) _inputEntry.Margin = new Thickness(0, 0, 0, Utils.IsLargeDevice() ? 20 : 10);

		_inputEntry.Focused += (sender, e) =>
		{
			// The callback returns false, so the scroll runs once per focus.
			_inputEntry.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(1), () =>
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await ScrollToAsync(0, Height/2 - Frame.Height*1.5, true);
				});
				return false;
			});
		};
		Content = _inputEntry;
	}

	protected override void Closing()
	{
		_inputEntry.Unfocus();
	}

	protected override object GetValue()
	{
		return _inputEntry.Text;
	}

	public Task<Result> Show(string title, string cancel, string accept, string defaultValue = "")
	{
		_inputEntry.Text = defaultValue;
		return base.Show(title, cancel, accept);
	}
}
