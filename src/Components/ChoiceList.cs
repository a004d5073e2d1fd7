/*
 * Displays a text entry summarising the selected choices, with a tappable overlay that opens a
 * choice dialog. Items is observable, and each added choice is subscribed to so that any change to
 * its properties rewrites the entry text. In single-select mode, selecting one choice deselects
 * the rest and raises ChoiceSelected. ShowChoices hands the items and options to App's dialog,
 * then raises Cancel or Done depending on whether it got results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace MauiRouteApp.Components
{
    public class ChoiceList : ContentView
    {
        private string _placeholderText;
        public string PlaceholderText
        {
            get => _placeholderText;
            set
            {
                _placeholderText = value;
                // Refreshes at once, so the new placeholder appears whenever nothing is selected.
                UpdateSelectedItemsEntry();
            }
        }

        public bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                base.IsEnabled = value;
                // Keeps the inner entry in step; ShowChoices also checks this value before opening
                // the dialog.
                _selectedItemsEntry.IsEnabled = value;
            }
        }

        public bool IsMultiSelect=true;
        public bool IsSorted=true;
        public bool ShowFilter;
        public string TitleText;
        public string CancelText;
        public string DoneText;

        private readonly Entry _selectedItemsEntry;

        public ChoiceList()
        {
            Items = new ObservableCollection<ChoiceListDialogChoice>();
            // Subscribed before any items exist, so every later added choice passes through the
            // handler and gets hooked.
            Items.CollectionChanged += HandleItemsCollectionChanged;

            var grid = new Grid();

            _selectedItemsEntry = new Entry();
            grid.Children.Add(_selectedItemsEntry);

            StackLayout stackLayoutOverlay = new StackLayout();
            stackLayoutOverlay.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(HandleOverlayTapped)
            });
            // Added after the entry, so the overlay sits above it in the same grid cell and takes
            // the taps instead of the entry.
            grid.Children.Add(stackLayoutOverlay);

            Content = grid;
        }

        public EventHandler Cancel;
        public EventHandler Done;

        public EventHandler<ChoiceSelectedEventArgs> ChoiceSelected;

        public class ChoiceSelectedEventArgs : EventArgs
        {
            public ChoiceListDialogChoice Choice;
        }

        private void HandleItemsCollectionChanged(object sender,
                                                  System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                // Removed items are unhooked and new ones hooked, so only current members refresh
                // the entry; items that don't implement INotifyPropertyChanged make the cast
                // throw.
                foreach (INotifyPropertyChanged choice in e.OldItems)
                    choice.PropertyChanged -= HandleChoicePropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged choice in e.NewItems)
                    choice.PropertyChanged += HandleChoicePropertyChanged;
            }

            UpdateSelectedItemsEntry();
        }

        private void HandleChoicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // In multi-select mode, choices are left as they are; only the entry text is refreshed.
            if (IsMultiSelect)
            {
                UpdateSelectedItemsEntry();
                return;
            }

            var changedChoice = sender as ChoiceListDialogChoice;
            // A deselection or an unknown sender only refreshes the text; no other choice is
            // touched.
            if (changedChoice == null || !changedChoice.Selected)
            {
                UpdateSelectedItemsEntry();
                return;
            }

            // Clearing the others re-enters this handler once per change, but those choices are
            // now unselected, so each takes the early return. Example: A is selected and B gets
            // selected; A becomes false, its re-entry only refreshes the text, then B's event
            // fires.
            foreach (var choice in Items)
            {
                if (choice != changedChoice)
                    choice.Selected = false;
            }

            UpdateSelectedItemsEntry();

            // Raised last, so handlers see the single final selection and the updated text.
            ChoiceSelected?.Invoke(this, new ChoiceSelectedEventArgs() { Choice = changedChoice });
        }

        private void HandleOverlayTapped()
        {
            // Runs the dialog on the main thread; the tap command does not wait for it.
            Device.BeginInvokeOnMainThread(async () => await ShowChoices());
        }

        public ObservableCollection<ChoiceListDialogChoice> Items { get; }

        /// <summary>
        /// The first selected choice in Items order, or null if none is selected.
        /// </summary>
        public ChoiceListDialogChoice SelectedItem => Items.FirstOrDefault(item => item.Selected);

        public ObservableCollection<ChoiceListDialogChoice> SelectedItems
        {
            get
            {
                // A new collection is built on each read, so changing it does not affect Items.
                var selectedItems = new ObservableCollection<ChoiceListDialogChoice>();
                foreach (var item in Items)
                {
                    if (item.Selected)
                        selectedItems.Add(item);
                }

                return selectedItems;
            }
        }

        public async Task<List<ChoiceListDialogChoice>> ShowChoices()
        {
            if (!IsEnabled)
                return null;

            // ToList copies the list but not the choices, so if the dialog sets Selected on them,
            // the handlers above refresh the entry.
            var results = await App.DisplayChoiceListDialog(Items.ToList(), new ChoiceListDialogShowOptions(TitleText, CancelText, DoneText)
            {
                IsMultiSelect = IsMultiSelect,
                IsSorted = IsSorted,
                ShowFilter = ShowFilter
            });

            if (results == null)
                Cancel?.Invoke(this, new EventArgs());
            else
                Done?.Invoke(this, new EventArgs());

            return results;
        }

        public void UpdateSelectedItemsEntry()
        {
            var selectedItemStrings = SelectedItems.Select(item => item.Text).ToList();

            // Example: "Red" and "Blue" selected gives "Red, Blue"; none selected with a null
            // placeholder gives an empty string.
            _selectedItemsEntry.Text = selectedItemStrings.Count > 0
                ? string.Join(", ", selectedItemStrings)
                : PlaceholderText ?? "";
        }
    }
}
