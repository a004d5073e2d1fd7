/*
 * Presses a GuardedButton twice while the task from its first press is still pending, then checks
 * three things: the task ran once, Clicked never fired, and IsEnabled came back only after that
 * task finished.
 */
using MauiRouteApp.Controls;
using Xunit;

namespace MauiRouteApp.Tests;

[Collection("App")]
public class GuardedButtonRulesTests
{
    private readonly AppFixture _app;

    public GuardedButtonRulesTests(AppFixture app) => _app = app;

    [Fact]
    public void APressRunsOnceAndTheButtonStaysDisabledUntilItEnds()
    {
        var finish = new TaskCompletionSource();
        var runs = 0;
        var clicks = 0;
        var button = _app.Phone.Call(() =>
        {
            var b = new GuardedButton { PressedAsync = () => { runs++; return finish.Task; } };
            b.Clicked += (s, e) => clicks++;
            // Two full press, release and click rounds; the second arrives while finish.Task is
            // still pending and must be ignored.
            for (var i = 0; i < 2; i++)
            {
                ((IButtonController)b).SendPressed();
                ((IButtonController)b).SendReleased();
                ((IButtonController)b).SendClicked();
            }
            return Task.FromResult(b);
        });

        Assert.Equal(1, runs);
        Assert.Equal(0, clicks);
        Assert.False(_app.Phone.Call(() => Task.FromResult(button.IsEnabled)));

        // Completing the task that the first press returned is what should bring IsEnabled back.
        finish.SetResult();
        Assert.True(_app.Phone.Call(() => Task.FromResult(button.IsEnabled)));
    }
}
