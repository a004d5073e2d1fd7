namespace MauiRouteApp
{
    /// <summary>
    /// Gate that callers await through Task; clearing Locked releases every waiter queued while it
    /// was set.
    /// </summary>
    public class AsyncLock
    {
        private readonly Queue<TaskCompletionSource<bool>> _awaiters = new Queue<TaskCompletionSource<bool>>();

        public AsyncLock(bool locked = false)
        {
            Locked = locked;
        }

        private bool _locked;

        public bool Locked
        {
            get => _locked;

            set
            {
                _locked = value;

                if (_locked)
                    return;

                // Waiters complete with true, while an already unlocked lock yields false, so
                // callers can tell whether they actually waited. A released waiter that locks again
                // stops the release.
                while (!_locked && _awaiters.Count > 0)
                    _awaiters.Dequeue().SetResult(true);
            }
        }

        public Task<bool> Task
        {
            get
            {
                if (!_locked)
                    return UnlockedTask;

                // Each read of Task while locked queues a new waiter, so read it once per wait.
                var completionSource = new TaskCompletionSource<bool>();

                _awaiters.Enqueue(completionSource);

                return completionSource.Task;
            }
        }

        private static readonly Task<bool> UnlockedTask = System.Threading.Tasks.Task.FromResult(false);
    }
}
