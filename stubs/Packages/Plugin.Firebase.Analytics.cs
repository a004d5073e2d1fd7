// Stand-in for the Plugin.Firebase.Analytics package (no registry here serves it): only the members
// the app calls. Each event is recorded in CrossFirebaseAnalytics.Events and printed as one line
// "analytics: NAME key=value ..." on standard output.
using System.Collections.Concurrent;
using System.Globalization;

namespace Plugin.Firebase.Analytics
{
    public interface IFirebaseAnalytics
    {
        void LogEvent(string eventName, IDictionary<string, object> parameters);
        bool IsAnalyticsCollectionEnabled { set; }
    }

    /// <summary>One logged event: its name and a copy of its parameters.</summary>
    public sealed record AnalyticsEvent(string Name, IReadOnlyDictionary<string, object> Parameters);

    public static class CrossFirebaseAnalytics
    {
        public static IFirebaseAnalytics Current { get; } = new RecordingAnalytics();

        /// <summary>Every event logged so far, oldest first.</summary>
        public static readonly ConcurrentQueue<AnalyticsEvent> Events = new();

        sealed class RecordingAnalytics : IFirebaseAnalytics
        {
            volatile bool _enabled = true;

            public bool IsAnalyticsCollectionEnabled { set => _enabled = value; }

            public void LogEvent(string eventName, IDictionary<string, object> parameters)
            {
                if (!_enabled)
                    return;
                var copy = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>());
                Events.Enqueue(new AnalyticsEvent(eventName, copy));
                var pairs = copy.Select(p => $"{p.Key}={Convert.ToString(p.Value, CultureInfo.InvariantCulture)}");
                Console.WriteLine(string.Join(" ", new[] { "analytics: " + eventName }.Concat(pairs)));
            }
        }
    }
}
