// Phone stand-in: the phone's UI thread. One dedicated thread with a work queue stands in for the
// Android main looper: it is MAUI's dispatcher (with timers), the SynchronizationContext that
// brings `await` continuations back, and MainThread's main thread. It also tells the host when the
// app is idle (nothing queued or running, no HTTP request in flight, quiet for a short while).
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace PhoneStandIn;

public sealed class UiThread : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    readonly ActivityListener _httpListener;
    int _busy;          // queued + running work items, plus short delayed dispatches not yet due
    int _httpInFlight;
    long _lastActivity = Stopwatch.GetTimestamp();

    /// <summary>Where exceptions that escape app code are reported.</summary>
    public Action<Exception> Crash { get; set; } = e => Console.Error.WriteLine(e);

    public UiThread()
    {
        _thread = new Thread(Loop) { Name = "phone UI thread", IsBackground = true };
        _thread.Start();
        // HttpClient reports each request as an activity: that is how in-flight requests are seen.
        _httpListener = new ActivityListener
        {
            ShouldListenTo = s => s.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.PropagationData,
            ActivityStarted = _ => { Interlocked.Increment(ref _httpInFlight); Touch(); },
            ActivityStopped = _ => { Interlocked.Decrement(ref _httpInFlight); Touch(); },
        };
        ActivitySource.AddActivityListener(_httpListener);
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    void Touch() => Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { Crash(e); }
            finally { Touch(); Interlocked.Decrement(ref _busy); }
        }
    }

    /// <summary>True when the app has had nothing to do for <paramref name="quiet"/>.</summary>
    public bool IsIdle(TimeSpan quiet) =>
        Volatile.Read(ref _busy) == 0 && Volatile.Read(ref _httpInFlight) == 0
        && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastActivity)) >= quiet;

    /// <summary>True when no work item is queued or running (HTTP and timers aside).</summary>
    public bool QueueEmpty => Volatile.Read(ref _busy) == 0;

    public bool IsDispatchRequired => !IsUiThread;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _busy);
        Touch();
        _queue.Add(action);
        return true;
    }

    /// <summary>Runs <paramref name="func"/> on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (IsUiThread) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        // A short delay counts as pending work, so the host waits for it before calling the app idle.
        bool counts = delay <= TimeSpan.FromSeconds(2);
        if (counts) Interlocked.Increment(ref _busy);
        Timer timer = null;
        timer = new Timer(_ =>
        {
            timer.Dispose();
            Dispatch(action);
            if (counts) Interlocked.Decrement(ref _busy);
        });
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    IDispatcher IDispatcherProvider.GetForCurrentThread() => this;

    sealed class UiSynchronizationContext : SynchronizationContext
    {
        readonly UiThread _ui;
        public UiSynchronizationContext(UiThread ui) => _ui = ui;
        public override void Post(SendOrPostCallback d, object state) => _ui.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => _ui.Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class UiTimer : IDispatcherTimer
    {
        readonly UiThread _ui;
        Timer _timer;
        public UiTimer(UiThread ui) => _ui = ui;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var period = !IsRepeating ? Timeout.InfiniteTimeSpan : Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => _ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
