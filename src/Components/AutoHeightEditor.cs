/*
 * Editor that re-measures on every text change, so its height follows its text.
 */
using Microsoft.Maui.Controls;

namespace MauiRouteApp.Components
{
	public class AutoHeightEditor : Editor
	{
		public AutoHeightEditor()
		{
			TextChanged += (sender, e) =>
			{
				InvalidateMeasure();
			};
		}
	}
}
