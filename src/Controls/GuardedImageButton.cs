namespace MauiRouteApp.Controls;

/// <summary>
/// An image button that runs PressedAsync once per press and stays disabled until it has finished, so
/// repeated taps, and the Clicked of the same press, do nothing meanwhile.
/// </summary>
public class GuardedImageButton : ImageButton
{
    private readonly PressGuard _guard = new();

    public Func<Task> PressedAsync { get; set; }

    public GuardedImageButton()
    {
        Pressed += async (sender, e) => await _guard.RunAsync(PressedAsync, RefreshIsEnabledProperty);
    }

    protected override bool IsEnabledCore => base.IsEnabledCore && !_guard.IsRunning;
}
