namespace MauiRouteApp.Controls;

/// <summary>
/// A button that runs PressedAsync once per press and stays disabled until it has finished, so
/// repeated taps, and the Clicked of the same press, do nothing meanwhile.
/// </summary>
public class GuardedButton : Button
{
    private readonly PressGuard _guard = new();

    public Func<Task> PressedAsync { get; set; }

    public GuardedButton()
    {
        Pressed += async (sender, e) => await _guard.RunAsync(PressedAsync, RefreshIsEnabledProperty);
    }

    protected override bool IsEnabledCore => base.IsEnabledCore && !_guard.IsRunning;
}
