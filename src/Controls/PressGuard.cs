namespace MauiRouteApp.Controls;

/// <summary>
/// Runs a guarded control's PressedAsync once per press and reports it as running until it has
/// finished, so the control can stay disabled meanwhile.
/// </summary>
internal sealed class PressGuard
{
    public bool IsRunning { get; private set; }

    public async Task RunAsync(Func<Task> pressedAsync, Action refreshIsEnabled)
    {
        if (IsRunning || pressedAsync == null) return;
        IsRunning = true;
        refreshIsEnabled();
        try
        {
            // Lets the rest of the press (Released, Clicked) pass while the control is disabled.
            await Task.Yield();
            await pressedAsync();
        }
        finally
        {
            IsRunning = false;
            refreshIsEnabled();
        }
    }
}
