/*
 * Tests run inside the app hosted by the shared AppFixture, calling into it with Phone.Call and
 * reading screens with Phone.Run. They cover when the access token is refreshed, refreshing with
 * no refresh token, the route summary catching up once a route arrives, and which buttons each
 * stop card offers. Each test that replaces App.CurrentRoute or pushes a page restores it in a
 * finally block, because the classes in the App collection share one app.
 */
using MauiRouteApp.Authentication;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Views;
using Microsoft.Maui.Controls;
using Xunit;

namespace MauiRouteApp.Tests;

[Collection("App")]
public class SignInAppRulesTests
{
    private readonly AppFixture _app;

    public SignInAppRulesTests(AppFixture app) => _app = app;

    /// <summary>
    /// Reads the saved access token straight from secure storage, without going through any
    /// refresh.
    /// </summary>
    private string StoredAccessToken() =>
        _app.Phone.Call(() => App.CrossStorage.Secure.GetObject<string>("accessToken", () => ""));

    /// <summary>
    /// Overwrites the saved expiry with now plus the offset, in round-trip format, so the next
    /// token check reads it.
    /// </summary>
    private void StoreExpiry(TimeSpan fromNow) =>
        _app.Phone.Call(async () =>
        {
            await App.CrossStorage.Secure.InsertObject<string>("expiresAt", DateTimeOffset.UtcNow.Add(fromNow).ToString("o"));
            return true;
        });

    [Fact]
    public void AccessTokenIsRefreshedFromOneMinuteBeforeItExpires()
    {
        _app.Phone.Call(async () => (await Auth.Client.LoginAsync()).IsError);
        var signedIn = StoredAccessToken();

        // Two minutes left is outside the one-minute window, so the saved token is returned
        // unchanged.
        StoreExpiry(TimeSpan.FromMinutes(2));
        Assert.Equal(signedIn, _app.Phone.Call(() => Auth.Client.GetValidAccessTokenAsync()));

        Thread.Sleep(1100);
        // Fifty seconds left is inside the window, so a new token is fetched and saved.
        StoreExpiry(TimeSpan.FromSeconds(50));
        var refreshed = _app.Phone.Call(() => Auth.Client.GetValidAccessTokenAsync());
        Assert.NotEqual(signedIn, refreshed);
        Assert.Equal(refreshed, StoredAccessToken());
    }

    [Fact]
    public void RefreshWithoutARefreshTokenThrows()
    {
        var error = _app.Phone.Call(async () =>
        {
            await App.CrossStorage.Secure.InvalidateObject<string>("refreshToken");
            try { await Auth.Client.RefreshTokenAsync(); return null; }
            catch (InvalidOperationException e) { return e.Message; }
        });

        Assert.Equal("No refresh token available", error);
    }

    [Fact]
    public void SummaryShowsARouteThatComesAfterItShowedNone()
    {
        var saved = App.CurrentRoute;
        App.CurrentRoute = null;
        try
        {
            var summary = new RouteSummaryForm();
            _app.Phone.Call(async () => { await Shell.Current.Navigation.PushAsync(summary); return true; });
            Assert.Contains("No published route", _app.Phone.Run("show"));

            App.CurrentRoute = new Route { truckName = "Truck 9", stops = { new Stop { _id = "a" } } };
            // Update runs after the route is set, so the form must pick up a route it first showed
            // as missing.
            _app.Phone.Call(() => { summary.Update(); return Task.FromResult(true); });
            var screen = _app.Phone.Run("show");
            Assert.DoesNotContain("No published route", screen);
            Assert.Contains("TotalStopsFieldLabel: 1", screen);
            Assert.Contains("ShowDetailsButton", screen);
        }
        finally
        {
            _app.Phone.Call(async () => { await Shell.Current.Navigation.PopToRootAsync(); return true; });
            App.CurrentRoute = saved;
        }
    }

    [Fact]
    public void StopCardsShowTheButtonsTheirStopAllows()
    {
        var next = new Stop { _id = "next" };
        var postponed = new Stop { _id = "postponed", isPostponed = true };
        var cancelled = new Stop { _id = "cancelled", isCanceled = true, isPostponed = true };
        var later = new Stop { _id = "later" };
        var saved = App.CurrentRoute;
        App.CurrentRoute = new Route { stops = { postponed, cancelled, next, later } };
        try
        {
            // Letters stand for the visible buttons: H head-to, P postpone, C cancel, U uncancel,
            // # stop number.
            string Buttons(Stop stop, int index)
            {
                var w = new StopWrapper(stop, index);
                return $"{(w.ShowDepartButton ? "H" : "")}{(w.ShowPostponeButton ? "P" : "")}{(w.ShowCancelStopButton ? "C" : "")}{(w.UncancelButton ? "U" : "")}{(w.ShowStopNumber ? "#" : "")}";
            }

            // The first stop that is neither postponed nor cancelled gets all three actions; a
            // postponed one loses only postpone, a cancelled one offers only uncancel, and later
            // stops get none.
            Assert.Equal("HPC#", Buttons(next, 3));
            Assert.Equal("HC#", Buttons(postponed, 1));
            Assert.Equal("U#", Buttons(cancelled, 2));
            Assert.Equal("#", Buttons(later, 4));
            // Neither marker shows a number; the start offers nothing and the end offers only
            // head-to.
            Assert.Equal("", Buttons(new Stop { _id = Constants.startingStopID }, 0));
            Assert.Equal("H", Buttons(new Stop { _id = Constants.endingStopID }, 5));
        }
        finally
        {
            App.CurrentRoute = saved;
        }
    }
}
