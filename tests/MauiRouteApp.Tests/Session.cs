using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace MauiRouteApp.Tests;

/// <summary>
/// The README's start for one test: the route server stand-in on a free 127.0.0.1 port with its
/// own copy of the routes, and the phone stand-in running the app, driven by its typed commands.
/// </summary>
public sealed class Session : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

    readonly Process _server;
    readonly StringBuilder _serverLog = new();
    readonly string _phoneArgs;
    Process _phone;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("cylatro-").FullName;
    public string RoutesFile => Path.Combine(DataDir, "routes.json");
    public string Server { get; }
    public string PhoneOutput { get; private set; } = "";

    public Session(string phoneArgs = "--sign-in 1001,jdoe,John,Doe", bool startPhone = true)
    {
        File.Copy(Path.Combine(Root, "stubs/RouteServer/routes.json"), RoutesFile);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var started = new TaskCompletionSource();
        _server = Start("RouteServer", $"--urls {Server} --routes {RoutesFile} --data {DataDir}/server");
        _server.OutputDataReceived += (_, e) =>
        {
            lock (_serverLog) _serverLog.AppendLine(e.Data);
            if (e.Data?.StartsWith("route server on") == true) started.TrySetResult();
        };
        _server.BeginOutputReadLine();
        if (!started.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("route server did not start");

        _phoneArgs = phoneArgs;
        if (startPhone) StartPhone();
    }

    public string ServerLog { get { lock (_serverLog) return _serverLog.ToString(); } }

    /// <summary>A session whose driver has signed in and opened the route details.</summary>
    public static Session OnRouteDetails(Action<Session> beforeSignIn = null)
    {
        var session = new Session();
        beforeSignIn?.Invoke(session);
        session.Send("tap Sign In");
        session.Send("tap View Stops");
        return session;
    }

    /// <summary>Card <paramref name="item"/> of the route details as `show` printed them.</summary>
    public static string Card(string details, int item) =>
        details.Split($"item {item}:")[1].Split($"item {item + 1}:")[0];

    /// <summary>A camera picture of the given size, drawn into this session's folder.</summary>
    public string Picture(int width, int height)
    {
        var path = Path.Combine(DataDir, $"picture-{width}x{height}.png");
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>The route as the server holds it now.</summary>
    public JObject ServerRoute => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "server/state.json")))["routes"]![0];

    /// <summary>Types one command; returns what the phone printed until it waits for the user again.</summary>
    public string Send(string command)
    {
        _phone.StandardInput.WriteLine(command);
        return ReadUntilReady();
    }

    /// <summary>Quits the phone and starts it again on the same data, as a driver restarting the app.</summary>
    public string Restart()
    {
        _phone.StandardInput.WriteLine("quit");
        _phone.WaitForExit(30000);
        return StartPhone();
    }

    string StartPhone()
    {
        _phone = Start("Phone", $"--server {Server} --data {DataDir}/phone {_phoneArgs}");
        return ReadUntilReady();
    }

    string ReadUntilReady()
    {
        var text = new StringBuilder();
        while (_phone.StandardOutput.ReadLine() is { } line && line != "ready") text.AppendLine(line);
        PhoneOutput += text;
        return text.ToString();
    }

    static Process Start(string project, string args)
    {
        var dll = Path.Combine(Root, "stubs", project, "bin", Configuration, "net10.0", project + ".dll");
        return Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        })!;
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CylaTro.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        try { _phone?.Kill(true); } catch (InvalidOperationException) { }
        try { _server.Kill(true); } catch (InvalidOperationException) { }
        _phone?.WaitForExit(10000);
        _server.WaitForExit(10000);
    }
}
