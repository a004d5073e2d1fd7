using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = false, MaxParallelThreads = 4)]

namespace MauiRouteApp.Tests;

/// <summary>
/// The app running in this process on the phone stand-in's host, against a route server stand-in,
/// for tests that call the app's own rules directly. One app per process: tests using it share the
/// "App" collection.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public Session Server { get; } = new Session(startPhone: false);
    public PhoneHost Phone { get; }

    public AppFixture()
    {
        Phone = PhoneHost.Start(new PhoneOptions
        {
            Server = Server.Server,
            DataDir = Path.Combine(Server.DataDir, "phone"),
            SignIn = new[] { "1001", "jdoe", "John", "Doe" },
            AppLog = false,
        });
    }

    public void Dispose()
    {
        Phone.Stop();
        Server.Dispose();
    }
}

internal static class TestProcess
{
    /// <summary>
    /// Session tests block pool threads while they read the phone's output; enough threads keep
    /// the in-process app's own background work from waiting behind them, which the phone would
    /// take for the app being idle.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(64, 64);
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
