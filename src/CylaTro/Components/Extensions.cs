/*
 * Removes keyboard focus from a list of views and from views nested inside known layout types. The
 * public extension casts each IView to View, unfocuses it, then descends according to the layout
 * type. The private IList<View> overload serves the one layout whose children are typed as View.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.Collections.Generic;

namespace CylaTro.Components
{
    public static class Extensions
    {
        /// <summary>
        /// This overload does not recurse, so layouts nested inside these children keep focus on
        /// their own descendants.
        /// </summary>
        private static void UnfocusChildren(IList<View> children)
        {
            foreach (View control in children)
            {
                control.Unfocus();
            }
        }

        public static void UnfocusChildren(this IList<IView> children)
        {
            foreach (var iview in children)
            {
                // Items that are not View instances are skipped, along with anything nested inside
                // them.
                var control = iview as View;
                if (control != null)
                {
                    // The view is unfocused before its descendants. For ContentView and ScrollView
                    // only the single Content view is unfocused, with no further descent.
                    control.Unfocus();

                    // StackLayout, AbsoluteLayout and Grid children (IList<IView>) are walked to any
                    // depth; a RelativeLayout's children (IList<View>) are only unfocused.
                    if (control is Microsoft.Maui.Controls.StackLayout stackLayout)
                        UnfocusChildren(stackLayout.Children);

                    else if (control is Microsoft.Maui.Controls.AbsoluteLayout absLayout)
                        UnfocusChildren(absLayout.Children);

                    else if (control is Microsoft.Maui.Controls.Compatibility.RelativeLayout relativeLayout)
                        UnfocusChildren(relativeLayout.Children);

                    else if (control is Microsoft.Maui.Controls.Grid grid)
                        UnfocusChildren(grid.Children);

                    else if (control is Microsoft.Maui.Controls.ContentView contentView)
                        contentView.Content?.Unfocus();

                    else if (control is Microsoft.Maui.Controls.ScrollView scrollView)
                        scrollView.Content?.Unfocus();
                }
            }
        }
    }
}
