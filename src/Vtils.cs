/*
 * Static helpers for building and adjusting MAUI views in code. Generic extension methods such as
 * AbsoluteFill and FillAndExpand set layout properties only when the target is a View and hand
 * back the same object, so calls can be chained inside initializers. Grid helpers turn lengths
 * into row and column definitions and place views by cell, picker helpers load, read and select
 * string items, and EachView walks a view tree depth first. The label and button factories take
 * font sizes from FontHelper, and some switch on Utils.IsLargeDevice.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MauiRouteApp.Datatier.Fonts;
using System;
using System.Collections.Generic;
using System.Linq;
using MauiRouteApp.Components;

namespace MauiRouteApp
{
    public static class Vtils
    {
        /// <summary>
        /// Any value that is not a View comes back unchanged, so the method can be chained on any
        /// type.
        /// </summary>
        public static T AbsoluteFill<T>(this T view)
        {
            if (!(view is View v))
                return view;

            // With AbsoluteLayoutFlags.All the bounds are proportional, so (0, 0, 1, 1) covers the
            // whole parent AbsoluteLayout.
            AbsoluteLayout.SetLayoutBounds(v, new Microsoft.Maui.Graphics.Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(v, AbsoluteLayoutFlags.All);
            return view;
        }

        /// <summary>
        /// Builds the lengths array from Utils.Repeat with count and a function returning length,
        /// then reuses the params overload; RowDefinitions below works the same way for heights.
        /// </summary>
        public static ColumnDefinitionCollection ColumnDefinitions(int count, GridLength length)
        {
            return ColumnDefinitions(Utils.Repeat(count, () => length).ToArray());
        }

        public static ColumnDefinitionCollection ColumnDefinitions(params GridLength[] lengths)
        {
            ColumnDefinitionCollection c = new ColumnDefinitionCollection();
            foreach (var length in lengths)
            {
                c.Add(new ColumnDefinition { Width = length });
            }

            return c;
        }

        public static T Fill<T>(T view)
        {
            if (!(view is View v))
                return view;

            v.HorizontalOptions = LayoutOptions.Fill;
            v.VerticalOptions = LayoutOptions.Fill;
            return view;
        }

        public static T FillAndExpand<T>(this T view)
        {
            if (!(view is View v))
                return view;

            v.HorizontalOptions = LayoutOptions.FillAndExpand;
            v.VerticalOptions = LayoutOptions.FillAndExpand;
            return view;
        }

        /// <summary>
        /// Returns null when nothing is selected (SelectedIndex of -1), otherwise the text of the
        /// selected entry.
        /// </summary>
        public static string GetPickerItem(Picker picker)
        {
            if (picker.SelectedIndex != -1)
                return picker.Items[picker.SelectedIndex];
            else
                return null;
        }

        /// <summary>
        /// Places the views side by side in one row: the view at position i goes to column i, so
        /// three views fill columns 0, 1 and 2 of row index. The grid's definitions are not
        /// extended here.
        /// </summary>
        public static void GridAddRow(Grid grid, int index, params View[] views)
        {
            for (int i = 0; i < views.Length; ++i)
            {
                Grid.SetColumn(views[i], i);
                Grid.SetRow(views[i], index);
                grid.Children.Add(views[i]);
            }
        }

        public static Label LeftLabel(string text)
        {
            var fontSize = FontHelper.GetNamedFontSize(NamedSize.Small);
            return new Label()
            {
                Text = text,
                TextColor = Colors.Black,
                FontSize = fontSize,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            };
        }

        /// <summary>
        /// Visits every view in the tree, because the wrapped callback always returns false and so
        /// never stops the walk.
        /// </summary>
        public static void EachView(this View view, Action<View> callback)
        {
            EachView(view, v =>
            {
                callback(v);
                return false;
            });
        }

        /// <summary>
        /// Walks the tree depth first, calling callback on each view before its children; a true
        /// result ends the whole walk at once. Only ContentView, ScrollView, StackLayout,
        /// AbsoluteLayout, the compatibility RelativeLayout and Grid are descended into; any other
        /// view is treated as a leaf.
        /// </summary>
        public static void EachView(this View rootView, Func<View, bool> callback)
        {
            // Each entry holds the not-yet-visited siblings of one level; an emptied level is
            // popped so the walk resumes with the level above, with no recursion.
            var viewStack = new Stack<Stack<View>>();
            viewStack.Push(new Stack<View>(new List<View> { rootView }));
            while (viewStack.Count > 0)
            {
                var currentStack = viewStack.Peek();
                if (currentStack.Count == 0)
                {
                    viewStack.Pop();
                    continue;
                }

                View view = currentStack.Pop();
                if (callback(view))
                    return;

                IList<View> children = null;
                if (view is ContentView)
                {
                    // A ContentView or ScrollView without content puts null in this list, so the
                    // callback can receive null.
                    children = new List<View> { ((ContentView)(view)).Content };
                }
                else if (view is ScrollView)
                {
                    children = new List<View> { ((ScrollView)(view)).Content };
                }
                else if (view is StackLayout)
                {
                    children = ((StackLayout)(view)).Children.Cast<View>().ToList();
                }
                else if (view is AbsoluteLayout)
                {
                    children = ((AbsoluteLayout)(view)).Children.Cast<View>().ToList();
                }
                else if (view is Microsoft.Maui.Controls.Compatibility.RelativeLayout)
                {
                    children = ((Microsoft.Maui.Controls.Compatibility.RelativeLayout)(view)).Children.Cast<View>().ToList();
                }
                else if (view is Grid)
                {
                    children = ((Grid)(view)).Children.Cast<View>().ToList();
                }

                if (children != null)
                {
                    // Building a Stack from the list pushes the children in order, so they are
                    // popped and visited last child first.
                    viewStack.Push(new Stack<View>(children));
                }
            }
        }

        public static PlaceholderLabel RightLabel(string placeholderText, string text = "")
        {
            return new PlaceholderLabel()
            {
                Text = text,
                PlaceholderText = placeholderText,
                TextColor = Colors.Black,
                PlaceholderTextColor = Colors.Gray,
                FontSize = FontHelper.GetNamedFontSize(NamedSize.Small),
                LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Start
            };
        }

        /// <summary>
        /// Spins the element from its current rotation to 360 degrees over length milliseconds,
        /// updating every 16 milliseconds; the repeat callback always returns true, so the
        /// animation restarts after each cycle and never ends by itself.
        /// </summary>
        public static void RotateForever(this VisualElement element, uint length = 250, Easing easing = null)
        {
            if (easing == null)
                easing = Easing.Linear;
            Animation animation = new Animation((angle) =>
            {
                element.Rotation = angle;
            }, element.Rotation, 360, null, null);

            animation.Commit(element, "RotateForever", 16, length, easing, (n, b) =>
            {
                element.Rotation = 0;
            }, () => true);
        }

        public static RowDefinitionCollection RowDefinitions(int count, GridLength length)
        {
            return RowDefinitions(Utils.Repeat(count, () => length).ToArray());
        }

        public static RowDefinitionCollection RowDefinitions(params GridLength[] lengths)
        {
            RowDefinitionCollection c = new RowDefinitionCollection();
            foreach (var length in lengths)
            {
                c.Add(new RowDefinition { Height = length });
            }

            return c;
        }

        /// <summary>
        /// Selects the first item the comparer accepts and returns its index; with no match it
        /// returns -1 and leaves SelectedIndex as it was.
        /// </summary>
        public static int SetPickerItem(Picker picker, Func<string, bool> comparer)
        {
            for (int i = 0; i < picker.Items.Count; ++i)
            {
                if (comparer(picker.Items[i]))
                {
                    picker.SelectedIndex = i;
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Large devices get the Large font size and padding 16; all others get Small and 12.
        /// </summary>
        public static PaddingButton StandardButton(string text)
        {
            return new PaddingButton()
            {
                BackgroundColor = MauiRouteApp.Datatier.Colors.Primary,
                TextColor = Colors.White,
                Text = text,
                FontSize = FontHelper.GetNamedFontSize(Utils.IsLargeDevice() ? NamedSize.Large : NamedSize.Small),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Padding = Utils.IsLargeDevice() ? 16 : 12
            };
        }

        public static double StandardLabelFontSize()
        {
            return FontHelper.GetNamedFontSize(Utils.IsLargeDevice() ? NamedSize.Large : NamedSize.Small);
        }

        public static Thickness StandardFormPadding()
        {
            // The integer converts implicitly to a Thickness of 10 on every side.
            return 10;
        }

        public static T LabelSetCustomFont<T>(this T view, string fontName)
        {
            if (!(view is Label label))
                return view;
            // For fontName "Icons" the path is "Icons.ttf#Icons"; Utils.OnPlatform receives both
            // the bare name and this path.
            var path = fontName + ".ttf#" + fontName;
            label.FontFamily = Utils.OnPlatform(fontName, path);

            return view;
        }

        /// <summary>
        /// Rebuilds the picker's items in sorted order, optionally with an empty entry, then
        /// chooses a selection.
        /// </summary>
        public static void PopulatePicker(Picker picker, IEnumerable<string> items, string selectedItem, bool useFirstIfSelectedIsNull = true, bool addNullIdItem = true)
        {
            var allItems = items.ToList();
            // The empty entry is added only when none exists, so it never appears twice.
            if (addNullIdItem && !allItems.Contains(""))
                allItems.Insert(0, "");

            // String.CompareTo orders "" before any non-empty string, so the empty entry ends up
            // first; for example {"b", "a"} becomes {"", "a", "b"}.
            allItems.Sort((a, b) => { return a.CompareTo(b); });

            picker.Items.Clear();
            foreach (var item in allItems)
            {
                picker.Items.Add(item);
            }

            // With no items the method returns before any selection is set.
            if (allItems.Count == 0)
                return;

            if (selectedItem == null && useFirstIfSelectedIsNull)
            {
                // Index 0 holds the empty entry whenever one was added or already present.
                picker.SelectedIndex = 0;
                return;
            }

            if (selectedItem != null)
            {
                // Matches by exact string equality; a selectedItem missing from the list selects
                // nothing here.
                SetPickerItem(picker, (otherItem) => { return selectedItem == otherItem; });
            }
        }
    }
}
