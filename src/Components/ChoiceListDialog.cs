/*
 * Modal picker that shows choices in a ListView, optionally filtered by a text entry, sorted, and
 * split into headed groups, and returns the selected ones. Show copies the caller's choices into
 * an observable collection, records each one's selection for Cancelled to restore, hooks their
 * change events and then builds the list; every filter edit or collection change rebuilds it
 * through UpdateListView. In single-select mode a tap marks one choice, the property handler
 * clears all the others, and the dialog ends at once; in multi-select mode taps toggle instead.
 * GetValue hands back the selected choices, and Closed unhooks and empties the collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using MauiRouteApp.Datatier;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace MauiRouteApp.Components
{
	/// <summary>
	/// Dialog for displaying a list of choices and returning selected choices
	/// </summary>
	public class ChoiceListDialog : Dialog
	{
		/// <summary>
		/// Null until Show assigns it; the item template, the tap handler and the choice handler
		/// all read its flags.
		/// </summary>
		private ChoiceListDialogShowOptions _showOptions;
		private readonly Entry _filterEntry;
		private readonly ListView _choicesListView;
		/// <summary>
		/// Replaced with a new collection by each Show; the objects inside are the caller's own, so
		/// selection changes land on them.
		/// </summary>
		private ObservableCollection<ChoiceListDialogChoice> _choices = new ObservableCollection<ChoiceListDialogChoice>();
		/// <summary>
		/// Every cell the template has created, kept so Show can switch their toggles when a later
		/// showing changes the select mode; recycled cells would otherwise keep the old mode.
		/// </summary>
		private readonly List<ChoiceListDialogViewCell> _viewCells = new List<ChoiceListDialogViewCell>();

		public ChoiceListDialog()
		{
			_filterEntry = new Entry
			{
				Margin = 0
			};

			_filterEntry.TextChanged += HandleFilterEntryTextChanged;

			_choicesListView = new ListView(ListViewCachingStrategy.RecycleElement)
			{
				Margin = 0,
				HasUnevenRows = false,
				SeparatorVisibility = SeparatorVisibility.None,
				RowHeight = Utils.IsLargeDevice() ? 50 : 35,
				GroupDisplayBinding = new Binding("GroupName"),
				ItemTemplate = new DataTemplate(() =>
				{
					var cell = new ChoiceListDialogViewCell();
					cell.ShowSwitch(_showOptions.IsMultiSelect);
					_viewCells.Add(cell);
					return cell;
				}),
				GroupHeaderTemplate = new DataTemplate(() => new ChoiceListDialogHeaderViewCell())
			};

			_choicesListView.ItemTapped += (sender, e) =>
			{
				// The tapped row is read from SelectedItem rather than from the event args.
				var choice = _choicesListView.SelectedItem as ChoiceListDialogChoice;
				if (choice != null && _showOptions.IsMultiSelect)
				{
					choice.Selected = !choice.Selected;
				} else if (choice != null && !_showOptions.IsMultiSelect) {
					choice.Selected = true;
				}
				// Clearing it keeps no row marked as selected between taps.
				_choicesListView.SelectedItem = null;

				// In single-select mode the tap is the answer, so the dialog ends through
				// ReturnPositiveResult without waiting for the accept button.
				if (!_showOptions.IsMultiSelect)
					ReturnPositiveResult();
			};

			var layout = new StackLayout
			{
				Spacing = 10,
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children =
					{
						_filterEntry,
						_choicesListView
					}
			};

			// Android gets plain white and other platforms the app's iOS white, for both the
			// layout and the list.
			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				layout.BackgroundColor = Colors.White;
				_choicesListView.BackgroundColor = Colors.White;
			}
			else
			{
				layout.BackgroundColor = Datatier.Colors.IOSWhite;
				_choicesListView.BackgroundColor = Datatier.Colors.IOSWhite;
			}

			Content = layout;
		}

		protected override void Cancelled()
		{
			base.Cancelled();

			// Undoes taps made during this showing by restoring each selection recorded in Show;
			// choices with no recorded value are left as they are.
			foreach (var choice in _choices)
			{
				if (choice.PreviousSelected != null)
					choice.Selected = (bool)choice.PreviousSelected;
			}
		}

		protected override void Closed()
		{
			base.Closed();

			// Clear raises a Reset without OldItems, so the choices are unhooked here first.
			foreach (INotifyPropertyChanged choice in _choices)
				choice.PropertyChanged -= HandleChoicePropertyChanged;
			// After this GetValue returns an empty list until Show is called again.
			_choices.Clear();
		}

		protected override object GetValue()
		{
			// Evaluated when called, so it reflects taps up to that moment; order follows the
			// collection, not the sorted view.
			return _choices.Where(i => i.Selected).ToList();
		}

		private void HandleFilterEntryTextChanged(object sender, TextChangedEventArgs e)
		{
			UpdateListView();
		}

		private void HandleChoicesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Don't allow items in the old collection to autoselect

			if (e.OldItems != null)
			{
				foreach (INotifyPropertyChanged item in e.OldItems)
					item.PropertyChanged -= HandleChoicePropertyChanged;
			}

			// Automatically select (and deselect others) when item selected for non multi-select

			if (e.NewItems != null)
			{
				foreach (INotifyPropertyChanged item in e.NewItems)
					item.PropertyChanged += HandleChoicePropertyChanged;
			}

			// Any add or remove also refreshes the visible list.
			UpdateListView();
		}

		private void HandleChoicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Multi-select lets any number stay selected, so nothing is cleared.
			if (_showOptions.IsMultiSelect) return;

			var changedChoice = sender as ChoiceListDialogChoice;
			// Any property change arrives here, but only a choice that is now selected clears the
			// rest; the others being set to false raise this handler again and stop at this check,
			// so it does not recurse.
			if (changedChoice == null || !changedChoice.Selected) return;

			foreach (var choice in _choices)
				if (choice != changedChoice)
					choice.Selected = false;
		}

		public Task<Result> Show(string title, string cancel, string accept, List<ChoiceListDialogChoice> choices, ChoiceListDialogShowOptions options)
		{
			_showOptions = options;
			_filterEntry.IsVisible = options.ShowFilter;
			// ToList copies the caller's list, so later changes to that list do not reach the
			// dialog.
			_choices = new ObservableCollection<ChoiceListDialogChoice>(choices.ToList());
			_choices.CollectionChanged += HandleChoicesChanged;

			// The constructor raises no CollectionChanged, so the given choices are hooked here, and
			// their selections are kept once for Cancelled to restore.
			foreach (var choice in _choices)
			{
				choice.PreviousSelected = choice.Selected;
				((INotifyPropertyChanged)choice).PropertyChanged += HandleChoicePropertyChanged;
			}

			// Cells made during an earlier showing still carry the old mode's toggle.
			foreach (var cell in _viewCells)
				cell.ShowSwitch(options.IsMultiSelect);

			UpdateListView();
			// Texts come from the arguments here; the options object supplies only its flags.
			return Show(title, cancel, accept);
		}

		private void UpdateListView()
		{
			// The dialog stays hidden while the list is rebuilt and is shown again through
			// Utils.SetTimeout with 10, on both exit paths.
			Opacity = 0;

			// Update the listview filter based on the filter text

			var choices = _choices.ToList();

			// Sorts a copy by GroupName, then by Text within a group, both ordinal, so case
			// matters: "Zeta" sorts before "alpha".
			if (_showOptions.IsSorted)
				choices.Sort((a, b) =>
					{
						if (a.GroupName == b.GroupName) return String.CompareOrdinal(a.Text, b.Text);
                        return String.CompareOrdinal(a.GroupName, b.GroupName);
					});

			// Case-insensitive substring match on Text; null or empty filter text keeps every
			// choice.
			var filterText = _filterEntry.Text?.ToLower();
			List<ChoiceListDialogChoice> filteredChoices;
			filteredChoices = string.IsNullOrEmpty(filterText) ?
				choices.ToList() :
				choices.Where(c => c.Text.ToLower().Contains(filterText)).ToList();

			// Seperates out choices by assigning them to groups

			var groups = new List<ChoiceListDialogChoiceGroup>();

			foreach (var choice in filteredChoices)
			{
				// Groups take the order in which their first choice appears, so with sorting on
				// they follow group name order.
				var group = groups.Find(g => g.GroupName == choice.GroupName);

				if (group == null)
				{
					group = new ChoiceListDialogChoiceGroup(choice.GroupName);
					groups.Add(group);
				}

				group.Add(choice);
			}

			// Assign groups if there are more than one group - otherwise assign flat list as ListView doesn't like group list of one item

			if (groups.Count == 0)
			{
				// No match leaves an empty, zero-height list.
				_choicesListView.ItemsSource = null;
				_choicesListView.HeightRequest = 0;

				Utils.SetTimeout(this, 10, () =>
				{
					Opacity = 1;
				});

				return;
			}

			// A single group is shown as a flat list with no header.
			_choicesListView.IsGroupingEnabled = (groups.Count > 1);

			if (groups.Count > 1)
				_choicesListView.ItemsSource = groups;
			else
				_choicesListView.ItemsSource = groups[0];

			// Resize the list view based on number of rows

			int allRows = filteredChoices.Count + (groups.Count > 1 ? groups.Count : 0);
			// Rows are the choices plus one header per group when grouped, capped at 14 on large
			// devices and 10 otherwise, plus a quarter row; with RowHeight 35 and 12 choices in 3
			// groups, 15 rows cap to 10, giving 35 × 10 + 35 × .25 = 358.75.
			int maxRows = Utils.IsLargeDevice() ? 14 : 10;

			_choicesListView.HeightRequest = _choicesListView.RowHeight * (allRows > maxRows ? maxRows : allRows) + _choicesListView.RowHeight * .25;

			// Show the dialog again

			Utils.SetTimeout(this, 10, () =>
			{
				Opacity = 1;
			});
		}
	}
}
