namespace MauiRouteApp.Components;

using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

public class LoadingOverlay : AbsoluteLayout {
	public LoadingOverlay() : base() {
		var activityIndicator = new ActivityIndicator {
			IsRunning = true,
		};

		if (Device.RuntimePlatform == Device.iOS) {
			activityIndicator.Color = Colors.White;
		}

		AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rect(0.5, 0.5, 0.2, 0.2));
		AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.All);
		this.Children.Add(activityIndicator);

		this.BackgroundColor = new Color(0f, 0f, 0f, 0.5f);
		this.IsVisible = false;
	}

	/// <summary>
	/// Visibility is reset in finally, so the overlay hides even if cb throws. The await resumes on
	/// the caller's (UI) context, so the reset runs on the UI thread.
	/// </summary>
	public async Task ShowUntilDone(Func<Task> cb) {
		this.IsVisible = true;
		try {
			await cb();
		} finally {
			this.IsVisible = false;
		}
	}

	/// <summary>
	/// Hides on both success and exception, then rethrows with the original stack.
	/// </summary>
	public async Task<T> ShowUntilDone<T>(Func<Task<T>> cb) {
		try {
			System.Console.WriteLine("Entering LoadingOverlay.ShowUntilDone");
			this.IsVisible = true;
			var result = await cb();
			System.Console.WriteLine("After calling callback");
			this.IsVisible = false;
			System.Console.WriteLine("Exiting LoadingOverlay.ShowUntilDone");
			return result;
		} catch (Exception e) {
			System.Console.WriteLine($"Exception in LoadingOverlay.ShowUntilDone: {e.Message}");
			System.Console.WriteLine($"Stack Trace: {e.StackTrace}");
			this.IsVisible = false;
			throw;
		}
	}
}
