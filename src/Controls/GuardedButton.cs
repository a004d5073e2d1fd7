namespace MauiRouteApp.Controls;

/// <summary>
/// A button that runs PressedAsync once per press and stays disabled until it has finished, so
/// repeated taps, and the Clicked of the same press, do nothing meanwhile.
/// </summary>
public class GuardedButton : Button
{
    private bool _isRunning;

    public Func<Task> PressedAsync { get; set; }

    public GuardedButton()
    {
        Pressed += async (sender, e) => await RunGuardedAsync();
    }

    protected override bool IsEnabledCore => base.IsEnabledCore && !_isRunning;

    private async Task RunGuardedAsync()
    {
        if (_isRunning || PressedAsync == null) return;
        _isRunning = true;
        RefreshIsEnabledProperty();
        try
        {
            // Lets the rest of the press (Released, Clicked) pass while the button is disabled.
            await Task.Yield();
            await PressedAsync();
        }
        finally
        {
            _isRunning = false;
            RefreshIsEnabledProperty();
        }
    }
}
