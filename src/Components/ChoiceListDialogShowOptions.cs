/*
 * Settings for one showing of the choice dialog; by default multi-select, sorted and without
 * filter, and the constructor overwrites all three text defaults.
 */
namespace MauiRouteApp.Components
{
	public class ChoiceListDialogShowOptions
	{
		public ChoiceListDialogShowOptions(string titleText, string cancelText, string acceptText)
		{
			TitleText = titleText;
			CancelText = cancelText;
			AcceptText = acceptText;
		}

		public bool ShowFilter = false;

		public string AcceptText = "Accept";
		public string CancelText = "Cancel";
		public string TitleText = "";

		public bool IsMultiSelect = true;
		public bool IsSorted = true;
	}
}
