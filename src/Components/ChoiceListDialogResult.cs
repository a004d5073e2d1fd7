/*
 * Holds chosen items; Choice gives the first, or null when the list is null or empty.
 */
using System.Collections.Generic;

namespace MauiRouteApp.Components
{
	public class ChoiceListDialogResult
	{
		public ChoiceListDialogChoice Choice => (Choices?.Count > 0 ? Choices[0] : null);

		public List<ChoiceListDialogChoice> Choices = new List<ChoiceListDialogChoice>();
	}
}
