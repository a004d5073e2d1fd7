/*
 * One ListView group: the choices sharing a name, which the header cell shows.
 */
using System.Collections.ObjectModel;

namespace MauiRouteApp.Components
{
	public class ChoiceListDialogChoiceGroup : ObservableCollection<ChoiceListDialogChoice>
	{
		public ChoiceListDialogChoiceGroup(string groupName)
		{
			GroupName = groupName;
		}

		public string GroupName { get; }
	}
}
