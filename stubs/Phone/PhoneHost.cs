// Phone stand-in: the host. It does what the Android host does at start (device services, UI
// thread, MauiProgram.CreateMauiApp(), the App and its window, handlers with the app's services)
// and then delivers a person's typed commands to the screens. Usable in-process from tests:
//   var phone = PhoneHost.Start(new PhoneOptions { Server = "http://127.0.0.1:5123", DataDir = dir });
//   string screen = phone.Run("show");  ...  phone.Stop();
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using MauiApplication = Microsoft.Maui.Controls.Application;

namespace PhoneStandIn;

/// <summary>
/// Starts the app in-process in place of the Android host and turns typed commands into calls on
/// the app's pages. Unlike a device, nothing is drawn: the app, its window and each root page get a
/// StandInHandler instead of a platform handler, and the screen is read back as text through
/// Screen. Shell content is made, and told it appeared, by this host rather than by a shell
/// renderer.
/// </summary>
public sealed class PhoneOptions
{
    /// <summary>Route server base address (the app's gateway and server address); null keeps the app's.</summary>
    public string Server { get; set; }
    /// <summary>Where preferences, secure storage and app files are kept.</summary>
    public string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "phone");
    /// <summary>Who signs in: user id, nickname, given name, family name.</summary>
    public string[] SignIn { get; set; }
    public bool RefuseSignIn { get; set; }
    /// <summary>Include the app's own console output (as "log: ..." lines).</summary>
    public bool AppLog { get; set; } = true;
    /// <summary>Each host line as it is printed (the console program writes them to stdout).</summary>
    public Action<string> Echo { get; set; }
    /// <summary>How long the app must be quiet to count as waiting for the person.</summary>
    public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(300);
    /// <summary>A command gives up waiting for the app after this long.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

    public static PhoneOptions Parse(string[] args)
    {
        var o = new PhoneOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--server": o.Server = Next(); break;
                case "--data": o.DataDir = Next(); break;
                case "--sign-in": o.SignIn = Next().Split(','); break;
                case "--refuse-sign-in": o.RefuseSignIn = true; break;
                case "--quiet": o.AppLog = false; break;
                default: throw new ArgumentException($"unknown option {args[i]} (--server URL --data DIR --sign-in ID,NICK,GIVEN,FAMILY --refuse-sign-in --quiet)");
            }
        }
        return o;
    }
}

public sealed class PhoneHost
{
    static readonly object Gate = new();
    static TextWriter _stdout;
    static UiThread SharedUi;
    readonly PhoneOptions _options;
    readonly StringBuilder _output = new();
    readonly List<PendingAlert> _alerts = new();
    readonly HashSet<string> _denied = new(StringComparer.OrdinalIgnoreCase);
    readonly Screen _screen = new();
    UiThread _ui;
    PhoneDevice _device;
    MauiApp _mauiApp;
    IMauiContext _context;
    MauiApplication _app;
    bool _stopped;

    PhoneHost(PhoneOptions options) => _options = options;

    public PhoneDevice Device => _device;
    public MauiApplication App => _app;
    public bool Stopped => _stopped;

    /// <summary>Starts the app as the Android host would and waits until it shows its first screen.</summary>
    public static PhoneHost Start(PhoneOptions options)
    {
        // The app's state is static: one phone per process at a time (tests: one collection).
        if (Patches.Host is { Stopped: false }) throw new InvalidOperationException("a phone is already running in this process: Stop it first");
        var host = new PhoneHost(options);
        host.Boot();
        return host;
    }

    /// <summary>Runs one typed command; returns what it printed once the app waits for the person again.</summary>
    public string Run(string command)
    {
        if (_stopped) return "";
        var (verb, rest) = Split(command?.Trim() ?? "");
        try
        {
            switch (verb)
            {
                case "": break;
                case "quit": Stop(); break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    break;
                case "show": Print(string.Join("\n", OnUi(() => Show()))); break;
                case "help": Print(Help); break;
                default:
                    var error = OnUi(() => Do(verb, rest));
                    if (error != null) Print("error: " + error);
                    break;
            }
        }
        catch (Exception e)
        {
            Print("error: " + (e is TargetInvocationException { InnerException: { } inner } ? inner : e).Message);
        }
        if (!_stopped) WaitIdle();
        return TakeOutput();
    }

    /// <summary>For tests: runs app code on the app's thread and returns its result once it has finished.</summary>
    public T Call<T>(Func<Task<T>> work)
    {
        var task = OnUi(work);
        WaitIdle();
        return task.GetAwaiter().GetResult();
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        lock (Gate) if (AppConsole.Host == this) AppConsole.Host = null;
    }

    const string Help = """
        commands: show | tap NAME|TEXT [N] | type NAME TEXT | pick NAME ITEM | draw NAME x,y x,y ... |
          answer [TEXT] | back | offline | online | gps LAT LNG [SPEED] | camera FILE |
          deny PERMISSION | allow PERMISSION | wait SECONDS | quit
        """;

    void Boot()
    {
        lock (Gate)
        {
            if (_stdout == null)
            {
                _stdout = Console.Out;
                Console.SetOut(new AppConsole());
            }
            AppConsole.Host = this;
        }
        Patches.Host = this;
        // One UI thread per process: what the app made on it in an earlier run stays bound to it.
        _ui = SharedUi ??= new UiThread();
        _ui.Crash = e => Print("app crashed: " + e);
        DispatcherProvider.SetCurrent(_ui);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { (Func<bool>)(() => _ui.IsUiThread), (Action<Action>)(a => _ui.Dispatch(a)) });

        _device = new PhoneDevice(_options.DataDir, typeof(MauiRouteApp.App).Assembly, "CylaTro", Print);
        _device.Install();
        _device.Connectivity.Set(true);
        Patches.Apply();

        if (_options.Server != null)
        {
            var server = _options.Server.TrimEnd('/');
            MauiRouteApp.GatewayService.GatewayAddress = server;
            MauiRouteApp.Api.ServerAddress = server;
        }
        Auth0.OidcClient.SignInStandIn.Refuse = _options.RefuseSignIn;
        if (_options.SignIn is { Length: > 0 } who)
        {
            Auth0.OidcClient.SignInStandIn.UserId = who[0];
            Auth0.OidcClient.SignInStandIn.Nickname = who.ElementAtOrDefault(1);
            Auth0.OidcClient.SignInStandIn.GivenName = who.ElementAtOrDefault(2);
            Auth0.OidcClient.SignInStandIn.FamilyName = who.ElementAtOrDefault(3);
        }

        Print($"phone: starting the app (data {_device.DataDir}, server {_options.Server ?? "app default"})");
        _ui.Invoke(() => { Launch(); return 0; });
        WaitIdle();
    }

    /// <summary>What MauiApplication.OnCreate and MainActivity do: app, its handler, its window.</summary>
    void Launch()
    {
        _mauiApp = MauiRouteApp.MauiProgram.CreateMauiApp();
        _context = new MauiContext(new PhoneServices(_mauiApp.Services));
        _app = (MauiApplication)(_mauiApp.Services.GetService<IApplication>() ?? new MauiRouteApp.App());
        _app.Handler = new StandInHandler(_context);
        var window = (Window)((IApplication)_app).CreateWindow(new ActivationState(_context));
        window.Handler = new StandInHandler(_context);
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) ShowRootPage(window.Page); };
        ShowRootPage(window.Page);
    }

    /// <summary>The window's page gets a handler, as the platform gives it when it is shown.</summary>
    void ShowRootPage(Page page)
    {
        if (page == null || page.Handler != null) return;
        page.Handler = new StandInHandler(_context);
        if (page is Shell shell)
        {
            shell.Navigated += (_, _) => _ui.Dispatch(ShowShellContent);
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(Shell.CurrentItem) or nameof(Shell.CurrentState)) _ui.Dispatch(ShowShellContent);
            };
            ShowShellContent();
        }
    }

    /// <summary>
    /// Makes the page of the shell's current content, as the platform's shell renderer does when
    /// it shows that content, and lets the page know it appeared.
    /// </summary>
    void ShowShellContent()
    {
        if (_app?.Windows.FirstOrDefault()?.Page is not Shell shell) return;
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is not IShellContentController content) return;
        var page = content.GetOrCreateContent();
        if (Screen.CurrentPage(_app) is IPageController shown && shown == page) shown.SendAppearing();
    }

    List<string> Show()
    {
        var page = Screen.CurrentPage(_app);
        var lines = _screen.Walk(page).Where(n => n.Line != null).Select(n => n.Line).ToList();
        if (page == null) lines.Add("screen: (none)");
        lock (_alerts) if (_alerts.Count > 0) lines.Add(_alerts[0].Line);
        return lines;
    }

    /// <summary>Runs a command on the UI thread; returns an error text or null.</summary>
    string Do(string verb, string rest)
    {
        switch (verb)
        {
            case "tap" or "type" or "pick" or "draw" or "back" when AlertOpen:
                return "an alert is open: answer it first";
            case "tap":
            {
                var (what, n) = SplitIndex(rest);
                var node = Find(what, n, out var error) ?? (n > 1 || what != rest ? Find(rest, 1, out _) : null);
                return node == null ? error : Tap(node.Element);
            }
            case "type":
            {
                var (name, text) = Split(rest);
                var node = Find(name, 1, out var error);
                if (node == null) return error;
                switch (node.Element)
                {
                    case Entry entry:
                        if (!entry.IsEnabled) return name + " is disabled";
                        // A real keyboard changes Text once per keystroke and raises Completed
                        // only when the person presses the return key. Here the whole text
                        // replaces what was there in one change, and Completed is always raised
                        // straight after it.
                        entry.Text = text;
                        ((IEntryController)entry).SendCompleted();
                        return null;
                    case InputView input:
                        if (!input.IsEnabled) return name + " is disabled";
                        input.Text = text;
                        input.GetType().GetMethod("SendCompleted", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(input, null);
                        // A real search bar runs its search only when the person presses the
                        // search key. Here every typed text also presses it.
                        if (input is SearchBar search) search.OnSearchButtonPressed();
                        return null;
                    default: return name + " is not a text field";
                }
            }
            case "pick":
            {
                var (name, item) = Split(rest);
                var node = Find(name, 1, out var error);
                if (node?.Element is not Picker picker) return error ?? name + " is not a picker";
                var index = picker.Items.ToList().FindIndex(i => string.Equals(i?.Trim(), item, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return $"no item '{item}' in {name} (items: {string.Join(", ", picker.Items)})";
                picker.SelectedIndex = index;
                return null;
            }
            case "draw":
            {
                var (name, points) = Split(rest);
                var node = Find(name, 1, out var error);
                var draw = node?.Element?.GetType().GetMethod("DrawStroke");
                if (draw == null) return error ?? name + " cannot be drawn on";
                var stroke = points.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p =>
                {
                    var xy = p.Split(',');
                    return new PointF(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                }).ToList();
                draw.Invoke(node.Element, new object[] { stroke });
                return null;
            }
            case "answer":
            {
                PendingAlert alert;
                lock (_alerts) alert = _alerts.FirstOrDefault();
                if (alert == null) return "no alert is open";
                var error = alert.Answer(rest.Length == 0 ? null : rest);
                if (error != null) return error;
                lock (_alerts)
                {
                    _alerts.RemoveAt(0);
                    if (_alerts.Count > 0) Print(_alerts[0].Line);
                }
                return null;
            }
            case "back": return Back();
            case "offline": _device.Connectivity.Set(false); return null;
            case "online": _device.Connectivity.Set(true); return null;
            case "gps":
            {
                var v = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length < 2) return "gps LAT LNG [SPEED]";
                _device.Geolocation.Fix(v[0], v[1], v.Length > 2 ? v[2] : null);
                return null;
            }
            case "camera":
                if (!File.Exists(rest)) return "no such file: " + rest;
                _device.Camera.NextPicture = Path.GetFullPath(rest);
                return null;
            case "deny": _denied.Add(rest); return null;
            case "allow": _denied.Remove(rest); return null;
            default: return $"unknown command '{verb}' (help lists them)";
        }
    }

    ScreenNode Find(string what, int n, out string error)
    {
        error = null;
        var page = Screen.CurrentPage(_app);
        var nodes = _screen.Walk(page).Where(x => x.Element != null && x.Element != page).ToList();
        var matches = nodes.Where(x => string.Equals(x.Name, what, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) matches = nodes.Where(x => string.Equals(x.Text?.Trim(), what, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) matches = nodes.Where(x => x.Text?.Contains(what, StringComparison.OrdinalIgnoreCase) == true).ToList();
        if (matches.Count >= n) return matches[n - 1];
        error = matches.Count == 0 ? $"nothing named or showing '{what}' on this screen" : $"only {matches.Count} match '{what}'";
        return null;
    }

    static string Tap(object element)
    {
        // On a device a tap on a disabled view does nothing at all. Here the command reports it as
        // an error instead.
        if (element is VisualElement { IsEnabled: false }) return "it is disabled";
        switch (element)
        {
            case ToolbarItem item:
                if (!item.IsEnabled) return "it is disabled";
                ((IMenuItemController)item).Activate();
                return null;
            case IButtonController button:
                button.SendPressed();
                button.SendReleased();
                button.SendClicked();
                return null;
            case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return null;
            case CheckBox check: check.IsChecked = !check.IsChecked; return null;
            case RadioButton radio: radio.IsChecked = true; return null;
        }
        // A tap on a label or image goes to the nearest view above it that takes taps.
        for (var e = element as Element; e != null; e = e.Parent)
        {
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is { Count: > 0 } taps)
            {
                var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                foreach (var tap in taps)
                    send.Invoke(tap, send.GetParameters().Length == 1 ? new object[] { view } : new object[] { view, null });
                return null;
            }
            if (e is IButtonController && e != element) return Tap(e);
        }
        return "it does not take taps";
    }

    string Back()
    {
        var root = _app.Windows.FirstOrDefault()?.Page;
        var page = Screen.CurrentPage(_app);
        if (page != null && page.SendBackButtonPressed()) return null;
        var modal = root?.Navigation.ModalStack.LastOrDefault();
        if (modal != null)
        {
            if (modal is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1) nav.PopAsync();
            else root.Navigation.PopModalAsync();
            return null;
        }
        if (root is Shell shell)
        {
            if (shell.Navigation.NavigationStack.Count > 1) { shell.GoToAsync(".."); return null; }
            if (shell.SendBackButtonPressed()) return null;
        }
        return "nothing to go back to (the phone would leave the app)";
    }

    internal bool IsDenied(string permission) =>
        _denied.Any(d => permission.StartsWith(d, StringComparison.OrdinalIgnoreCase));

    internal void ShowAlert(PendingAlert alert)
    {
        lock (_alerts)
        {
            _alerts.Add(alert);
            if (_alerts.Count == 1) Print(alert.Line);
        }
    }

    bool AlertOpen
    {
        get { lock (_alerts) return _alerts.Count > 0; }
    }

    /// <summary>Waits until the app waits for the person: quiet, or an alert open and nothing queued.</summary>
    void WaitIdle()
    {
        var start = DateTime.UtcNow;
        Thread.Sleep(50);
        while (!_ui.IsIdle(_options.Quiet) && !(AlertOpen && _ui.QueueEmpty))
        {
            if (DateTime.UtcNow - start > _options.Timeout)
            {
                Print("phone: the app is still busy");
                return;
            }
            Thread.Sleep(20);
        }
    }

    T OnUi<T>(Func<T> func) => _ui.Invoke(func);

    static (string, string) Split(string text)
    {
        var i = text.IndexOf(' ');
        return i < 0 ? (text, "") : (text[..i], text[(i + 1)..].Trim());
    }

    // "Sign In 2" → ("Sign In", 2); "Sign In" → ("Sign In", 1)
    static (string, int) SplitIndex(string text)
    {
        var i = text.LastIndexOf(' ');
        return i > 0 && int.TryParse(text[(i + 1)..], out var n) && n > 0 ? (text[..i].Trim(), n) : (text, 1);
    }

    /// <summary>A host line: kept for Run's answer and echoed at once.</summary>
    internal void Print(string text)
    {
        lock (_output) _output.Append(text).Append('\n');
        if (_options.Echo != null) lock (Gate) _options.Echo(text);
    }

    void AppLine(string line)
    {
        if (_options.AppLog) Print("log: " + line);
    }

    string TakeOutput()
    {
        lock (_output)
        {
            var text = _output.ToString();
            _output.Clear();
            return text;
        }
    }

    /// <summary>The app's Console output, split into lines and handed to the running host.</summary>
    sealed class AppConsole : TextWriter
    {
        internal static PhoneHost Host;
        readonly StringBuilder _line = new();
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_line)
            {
                if (value == '\n')
                {
                    var text = _line.ToString().TrimEnd('\r');
                    _line.Clear();
                    if (Host != null) Host.AppLine(text);
                    else _stdout.WriteLine(text);
                }
                else _line.Append(value);
            }
        }

        public override void Write(string value)
        {
            foreach (var c in value ?? "") Write(c);
        }
    }
}
