/*
 * Extension methods show an ActivityIndicator while an async delegate runs, then hide it again;
 * the generic overload also returns the delegate's result.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace MauiRouteApp
{

    public static class ActivityIndicatorExtensions
    {
        public static async Task ShowUntilDone(this ActivityIndicator indicator, Func<Task> work)
        {
            indicator.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                await work();
            }
            finally
            {
                // This runs whether the work completes or throws, so a failing delegate still
                // hides the indicator before its exception reaches the caller.
                indicator.IsVisible = false;
                indicator.IsRunning = false;
            }
        }

        public static async Task<T> ShowUntilDone<T>(this ActivityIndicator indicator, Func<Task<T>> work)
        {
            indicator.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                return await work();
            }
            finally
            {
                indicator.IsVisible = false;
                indicator.IsRunning = false;
            }
        }
    }

}
