/*
 * Calls an async callback repeatedly on a background loop, waiting DelayMilliseconds before each
 * call, until the loop is stopped or restarted.
 */
namespace MauiRouteApp
{
    public class AsyncRepeater
    {
        private CancellationTokenSource? _cancellationTokenSource;
        public int DelayMilliseconds = 60000;
        public Func<Task>? OnRepeat;

        public void Start()
        {
            _cancellationTokenSource?.Cancel();

            _cancellationTokenSource = new CancellationTokenSource();

            // Captured so the running loop keeps its own token even after a later Start or Stop
            // replaces the field.
            var cancellationTokenSource = _cancellationTokenSource;

            _ = Task.Factory.StartNew(() => Run(cancellationTokenSource.Token), cancellationTokenSource.Token,
                TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        public void Stop()
        {
            _cancellationTokenSource?.Cancel();

            _cancellationTokenSource = null;
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first callback fires one full interval after
                    // Start; a cancelled delay throws and ends the loop.
                    await Task.Delay(DelayMilliseconds, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        break;

                    await OnRepeat();
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }
    }
}
