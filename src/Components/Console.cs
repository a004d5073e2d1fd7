/*
 * Provides a collapsible in-app console: a command entry above a scrolling log, with buttons to
 * expand or collapse the view, turn auto-scrolling on or off, and clear the log. Submitted text is
 * split into a command name and arguments, looked up in a name-to-action table and run, and
 * unknown names are logged as invalid. The built-in commands edit a string-to-string variable
 * table that other code reads through GetVar, and AddCommand extends the table. Log and UI changes
 * are queued onto the main thread, so Log can be called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

using Microsoft.Maui.Controls;
using System.Windows.Input;
using System.Linq;
using MauiRouteApp;

namespace MauiRouteApp.Components
{
	public class Console : ContentView
	{
		/// <summary>
		/// Command names are case-sensitive keys, and each action receives the words after the
		/// name.
		/// </summary>
		Dictionary<string, Action<List<string>>> _commands = new Dictionary<string, Action<List<string>>>();
		ObservableCollection<ConsoleListViewItem> _items = new ObservableCollection<ConsoleListViewItem>();
		Dictionary<string, string> _varDictionary = new Dictionary<string, string>();
        Entry _commandEntry;
        ListView _listView;
		IconButton _clearButton, _scrollLockButton, _toggleButton;

		public Console()
		{
			_commandEntry = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
			_commandEntry.Completed += (sender, e) => {
				Device.BeginInvokeOnMainThread (()=>{
					// Splitting on single spaces means repeated spaces yield empty arguments: "set  a b"
					// (two spaces) gives ["", "a", "b"], so set sees three arguments and rejects them. An
					// empty entry yields [""], which reports an invalid command "".
					var breakdown = new List<string> ((_commandEntry.Text ?? "").Trim ().Split (' '));
					if (breakdown.Count == 0) {
						return;
					}

					// Everything after the first word becomes the argument list; for example, "set
					// a 1" gives name "set" and args ["a", "1"].
					var args = breakdown.Count > 1 ? breakdown.GetRange (1, breakdown.Count - 1) : new List<string> ();

					ExecuteCommand (breakdown [0], args);
					_commandEntry.Text = "";
				});
			};

			_listView = new ListView (ListViewCachingStrategy.RecycleElement) {
				Margin = 0,
				HasUnevenRows = true,
				SeparatorVisibility = SeparatorVisibility.None,
				ItemTemplate = new DataTemplate (() => { return new ConsoleViewCell (); }),
				ItemsSource = _items,
			};
			_listView.ItemSelected += (sender, e) => {
				// Clearing the selection at once keeps tapped log rows from staying highlighted.
				_listView.SelectedItem = null;
			};

			// Each button's current glyph is also its state: ToggleConsole, the scroll-lock
			// handler and Log compare Text against a fixed glyph to decide what to do.
			_toggleButton = new IconButton ("\uF0D8", "FontAwesome", Colors.Black);
			_scrollLockButton = new IconButton ("\uF023", "FontAwesome", Colors.Black);
			_clearButton = new IconButton ("\uF12D", "FontAwesome", Colors.Black);

			_toggleButton.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command (()=>{
					Device.BeginInvokeOnMainThread(ToggleConsole);
				})
			});

			_scrollLockButton.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command (()=>{
					Device.BeginInvokeOnMainThread(()=>{
						var lockIcon = "\uF023";
						var unlockIcon = "\uF13E";
						// While the button shows the lock glyph, Log scrolls to each new line;
						// tapping swaps the glyph to turn that on or off.
						var isLocked = _scrollLockButton.Text == lockIcon;
						_scrollLockButton.Text = isLocked ? unlockIcon : lockIcon;
						_scrollLockButton.FontFamily = "FontAwesome";
					});
				})
			});

			_clearButton.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command (()=>{
					Device.BeginInvokeOnMainThread(()=>{
						_items.Clear();
					});
				})
			});

			var topButtons = new StackLayout {
				Spacing = 0,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					_toggleButton,
					_scrollLockButton,
					_clearButton
				},
			};

			// Three columns: the entry and log take the remaining width, then a vertical separator
			// and the button stack size to their content.
			var grid = new Grid () {
				ColumnSpacing = 0,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,

				ColumnDefinitions = Vtils.ColumnDefinitions(GridLength.Star, GridLength.Auto, GridLength.Auto),
			};

			var textStack = new StackLayout {
				Spacing = 0,
				Orientation = StackOrientation.Vertical,
				Children = {
					_commandEntry,
					new Separator(null, false),
					_listView
				}
			};
			grid.Children.Add (textStack);
			grid.SetRow(textStack, 0);
			grid.SetColumn(textStack, 0);

			var horizontalSep = new Separator(null, true);
			grid.Children.Add (horizontalSep);
			grid.SetRow(horizontalSep, 0);
			grid.SetColumn(horizontalSep, 1);

			grid.Children.Add (topButtons);
			grid.SetRow(topButtons, 0);
			grid.SetColumn(topButtons, 2);

			// 45 matches the collapsed height that ToggleConsole sets, and the toggle button
			// starts with the glyph that ToggleConsole treats as collapsed.
			HeightRequest = 45;
			HorizontalOptions = LayoutOptions.FillAndExpand;
			BackgroundColor = Colors.White;
			Content = new StackLayout {
				Spacing = 0,
				Orientation = StackOrientation.Vertical,
				Children = {
					new Separator(null, false),
					grid
				}
			};

			AddCommand ("clear", (args)=> {
				_varDictionary.Clear();
				Log("Variables cleared");
			});
			// A missing key is ignored without logging anything.
			AddCommand ("del", (args)=>{
				if(args.Count != 1) {
					Log("Command 'del' command requires a key.");
					return;
				}
				if (_varDictionary.ContainsKey (args [0])) {
					_varDictionary.Remove (args [0]); 
				}
			});
			AddCommand ("get", (args)=>{
				if(args.Count != 1) {
					Log("Command 'get' command requires a key.");
					return;
				}
				if (_varDictionary.ContainsKey (args [0])) {
					Log (args [0] + " = " + _varDictionary [args [0]]);
					return;
				}
				Log ("Variable '" + args[0] + "' does not exist.");
			});
			AddCommand ("list", (args)=> {
				var lines = new List<string> ();
				foreach (var variable in _varDictionary) {
					lines.Add (variable.Key + " = " + variable.Value);
				}
				// With no variables this logs an empty line.
				Log (String.Join ("\n", lines.ToArray ()));
			});
			AddCommand ("set", (args)=> {
				if(args.Count != 2) {
					Log("Command 'set' command requires a key and value.");
					return;
				}
				// Overwrites any existing value for the key; a value can't contain spaces, since
				// each word arrives as a separate argument.
				_varDictionary[args[0]] = args[1];
				Log ("Set " + args [0] + " to " + args [1]);
			});
		}

		public string GetVar(string key) {
			// Returns null for an unknown key instead of throwing.
			return !_varDictionary.ContainsKey(key) ? null : _varDictionary[key];
		}

		public void Log(string message, params object [] args) {
			Device.BeginInvokeOnMainThread (()=>{
				// Removing before adding caps the log at 101 lines: with 101 items the oldest is
				// dropped to leave 100, then the new line brings it back to 101.
				if(_items.Count > 100) {
					_items.RemoveAt (0);
				}
				// string.Format runs only when args are given, so a message with braces and no
				// args is shown verbatim.
				var text = args == null || args.Length == 0 ? message : string.Format (message, args);
				var item = new ConsoleListViewItem(text);
				_items.Add(item);
				if(_scrollLockButton.Text == "\uF023") {
					_listView.ScrollTo (item, ScrollToPosition.End, false);
				}
			});
		}

		public void Log(object message) {
			Device.BeginInvokeOnMainThread (() => {
				if (_items.Count > 100) {
					_items.RemoveAt (0);
				}
				var item = new ConsoleListViewItem (message.ToString ());
				_items.Add (item);
				var lockIcon = "\uF023";
				if (_scrollLockButton.Text == lockIcon) {
					_listView.ScrollTo (item, ScrollToPosition.End, false);
				}
				_scrollLockButton.FontFamily = "FontAwesome";
			});
		}

		public void AddCommand(string name, Action <List<string>> action) {
			if(string.IsNullOrEmpty(name)) {
				return;
			}
			// Registering an existing name replaces its action, so callers can override built-in
			// commands; a null or empty name is ignored.
			_commands [name] = action;
		}

		void ExecuteCommand(string name, List<string> args) {
			if (!_commands.ContainsKey (name)) {
				Log ("Invalid command '" + name + "'.");
				return;
			}
			_commands [name] (args);
		}

		class ConsoleListViewItem {
			public string Text;

			public ConsoleListViewItem (string value)
			{
				Text = value;
			}
		}

		class ConsoleViewCell : ViewCell {
			readonly Label _label;

			public ConsoleViewCell()
			{
				_label = new Label { FontSize = 16, TextColor = Colors.Black, HorizontalOptions = LayoutOptions.FillAndExpand };
				View = new StackLayout {
					Padding = 0,
					Spacing = 0,
					Orientation = StackOrientation.Vertical,
					Children = {
						new ContentView {
							Margin = 5,
							Content = _label
						},
						new Separator(null, false),
					}
				};
			}

			/// <summary>
			/// Text is copied rather than bound; with RecycleElement caching a cell is reused
			/// across items, so this runs on each reuse and resets the label.
			/// </summary>
			protected override void OnBindingContextChanged ()
			{
				base.OnBindingContextChanged ();
				var item = this.BindingContext as ConsoleListViewItem;
				_label.Text = item != null ? item.Text : "";
			}
		}

		public class IconButton : Button {
			/// <summary>
			/// Shows a single glyph from the given icon font as the button's text.
			/// </summary>
			public IconButton(string icon, string fontFamily, Color color) {
				Text = icon;
				FontFamily = fontFamily;
				TextColor = color;
			}
		}

		void ToggleConsole(){
			var openIcon = "\uF0D8";
			var closeIcon = "\uF150";
			var shouldOpen = _toggleButton.Text == openIcon;
			// Switches between expanded (200) and collapsed (45) heights; while the button shows
			// openIcon the console is collapsed.
			HeightRequest = shouldOpen ? 200 : 45;
			_toggleButton.Text = shouldOpen ? closeIcon : openIcon;
			_toggleButton.FontFamily = "FontAwesome";
		} 
	}
}
