// Phone stand-in: the device's own services (what the Android host gives MAUI Essentials),
// installed through Essentials' internal static SetDefault/SetCurrent hooks. Preferences and
// secure storage are JSON files in the data folder, so a restart keeps them; the network, the
// location fixes and the camera's next picture are set by the person's commands.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PhoneStandIn;

public sealed class PhoneDevice
{
    public PhoneDevice(string dataDir, Assembly appAssembly, string appName, Action<string> print)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        Preferences = new FilePreferences(Path.Combine(DataDir, "preferences.json"));
        SecureStorage = new FileSecureStorage(Path.Combine(DataDir, "secure-storage.json"));
        FileSystem = new DeviceFileSystem(Path.Combine(DataDir, "files"), Path.Combine(DataDir, "cache"));
        AppInfo = new DeviceAppInfo(appAssembly, appName);
        Camera = new DeviceCamera(FileSystem.CacheDirectory);
        Dialer = new DeviceDialer(print);
    }

    public string DataDir { get; }
    public FilePreferences Preferences { get; }
    public FileSecureStorage SecureStorage { get; }
    public DeviceFileSystem FileSystem { get; }
    /// <summary>One network per process: the app's static parts subscribe to it once.</summary>
    public DeviceConnectivity Connectivity { get; } = DeviceConnectivity.Shared;
    public DeviceGeolocation Geolocation { get; } = new();
    public DeviceAppInfo AppInfo { get; }
    public DeviceCamera Camera { get; }
    public DeviceDialer Dialer { get; }

    /// <summary>Hands each service to Essentials the way the platform start-up does.</summary>
    public void Install()
    {
        Hook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        Hook(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", SecureStorage);
        Hook(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", FileSystem);
        Hook(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
        Hook(typeof(Microsoft.Maui.Devices.Sensors.Geolocation), "SetDefault", Geolocation);
        Hook(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new DeviceInfoAndroid());
        Hook(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", AppInfo);
        Hook(typeof(MediaPicker), "SetDefault", Camera);
        Hook(typeof(PhoneDialer), "SetDefault", Dialer);
    }

    internal static void Hook(Type type, string name, object implementation)
    {
        var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, name);
        method.Invoke(null, new[] { implementation });
    }

    internal static void WriteJson(string path, object value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(tmp, path, true);
    }

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    internal static Dictionary<string, T> ReadJson<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(path)) : new();
}

/// <summary>Preferences kept in one JSON file: shared name → key → value as invariant text.</summary>
public sealed class FilePreferences : IPreferences
{
    readonly string _path;
    readonly Dictionary<string, Dictionary<string, string>> _stores;

    public FilePreferences(string path)
    {
        _path = path;
        _stores = PhoneDevice.ReadJson<Dictionary<string, string>>(path);
    }

    Dictionary<string, string> Store(string sharedName)
    {
        sharedName ??= "";
        if (!_stores.TryGetValue(sharedName, out var store)) _stores[sharedName] = store = new();
        return store;
    }

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (_stores) return Store(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string sharedName = null)
    {
        lock (_stores) { if (Store(sharedName).Remove(key)) PhoneDevice.WriteJson(_path, _stores); }
    }

    public void Clear(string sharedName = null)
    {
        lock (_stores) { Store(sharedName).Clear(); PhoneDevice.WriteJson(_path, _stores); }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (_stores)
        {
            // A null value removes the key, as on Android. Any other type is stored as its
            // invariant text, whereas MAUI's Preferences throws NotSupportedException for a type
            // outside its supported list.
            if (value == null) Store(sharedName).Remove(key);
            else Store(sharedName)[key] = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
            PhoneDevice.WriteJson(_path, _stores);
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        string text;
        lock (_stores) { if (!Store(sharedName).TryGetValue(key, out text)) return defaultValue; }
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(DateTime)) return (T)(object)DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTimeOffset)) return (T)(object)DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

/// <summary>Secure storage kept in a JSON file (on the phone it is the keystore).</summary>
public sealed class FileSecureStorage : ISecureStorage
{
    readonly string _path;
    readonly Dictionary<string, string> _values;

    public FileSecureStorage(string path)
    {
        _path = path;
        _values = PhoneDevice.ReadJson<string>(path);
    }

    public Task<string> GetAsync(string key)
    {
        lock (_values) return Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
    }

    public Task SetAsync(string key, string value)
    {
        // There are no argument checks here, so either a blank key or a null value is stored.
        // MAUI's SetAsync throws ArgumentNullException for both.
        lock (_values) { _values[key] = value; PhoneDevice.WriteJson(_path, _values); }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (_values)
        {
            var removed = _values.Remove(key);
            if (removed) PhoneDevice.WriteJson(_path, _values);
            return removed;
        }
    }

    public void RemoveAll()
    {
        lock (_values) { _values.Clear(); PhoneDevice.WriteJson(_path, _values); }
    }
}

public sealed class DeviceFileSystem : IFileSystem
{
    public DeviceFileSystem(string appData, string cache)
    {
        AppDataDirectory = appData;
        CacheDirectory = cache;
        Directory.CreateDirectory(appData);
        Directory.CreateDirectory(cache);
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    // The app package's raw assets are the app's output folder here.
    static string PackageFile(string name) => Path.Combine(AppContext.BaseDirectory, name);
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
}

/// <summary>The network: online (Internet over Wi-Fi) until the person types `offline`.</summary>
public sealed class DeviceConnectivity : IConnectivity
{
    internal static readonly DeviceConnectivity Shared = new();

    public bool Online { get; private set; } = true;
    public NetworkAccess NetworkAccess => Online ? NetworkAccess.Internet : NetworkAccess.None;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => Online ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    public void Set(bool online)
    {
        if (Online == online) return;
        Online = online;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

/// <summary>Location: the last fix the person typed; listeners get each new fix.</summary>
public sealed class DeviceGeolocation : IGeolocation
{
    public Location LastFix { get; private set; }
    public bool IsListeningForeground { get; private set; }
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    /// <summary>
    /// Subscribers are dropped and the event is never raised, so a listening failure can never
    /// reach the app.
    /// </summary>
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }

    public void Fix(double latitude, double longitude, double? speed)
    {
        // Accuracy is always 5 and the time is the moment of the command, where a platform fix
        // carries the receiver's own values.
        LastFix = new Location(latitude, longitude, DateTimeOffset.Now) { Speed = speed, Accuracy = 5 };
        if (IsListeningForeground) LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(LastFix));
    }

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(LastFix);
    /// <summary>
    /// The request and token are ignored, and the answer comes at once. It is the last typed fix,
    /// or null before any fix, where MAUI waits for a fix up to the request's timeout.
    /// </summary>
    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(LastFix);

    /// <summary>
    /// This ignores the request and checks no permission. MAUI's Android listener first requires
    /// location permission.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;
}

sealed class DeviceInfoAndroid : IDeviceInfo
{
    /// <summary>
    /// These are fixed values, unlike MAUI, which reads them from the device.
    /// </summary>
    public string Model => "Phone stand-in";
    public string Manufacturer => "stand-in";
    public string Name => "phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>The installed app's info: its name and the version of its own assembly.</summary>
public sealed class DeviceAppInfo : IAppInfo
{
    public DeviceAppInfo(Assembly app, string name)
    {
        Name = name;
        PackageName = app.GetName().Name;
        var informational = app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        VersionString = informational?.Split('+')[0] ?? app.GetName().Version.ToString(3);
        Version = Version.TryParse(VersionString.Split('-')[0], out var v) ? v : app.GetName().Version;
        // Android's version code; the app names none, so it is 1 as on a build without one.
        BuildString = app.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ApplicationVersion")?.Value ?? "1";
    }

    public string PackageName { get; }
    public string Name { get; }
    public string VersionString { get; }
    public Version Version { get; }
    public string BuildString { get; }
    /// <summary>
    /// This does nothing, where MAUI on Android opens the app's settings screen. The theme below is
    /// always Light, not the system's.
    /// </summary>
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>The camera and gallery: the picture is the file named by the last `camera FILE`.</summary>
public sealed class DeviceCamera : IMediaPicker
{
    readonly string _cache;
    public DeviceCamera(string cacheDir) => _cache = cacheDir;

    /// <summary>The file the next capture or pick returns; used up by it.</summary>
    public string NextPicture { get; set; }
    public bool IsCaptureSupported => true;

    FileResult Take()
    {
        var source = NextPicture;
        NextPicture = null;
        if (source == null || !File.Exists(source)) return null;
        var copy = Path.Combine(_cache, Guid.NewGuid() + Path.GetExtension(source));
        File.Copy(source, copy);
        return new FileResult(copy);
    }

    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Take());
    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Take());
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) =>
        Task.FromResult(Take() is { } f ? new List<FileResult> { f } : new List<FileResult>());
    /// <summary>
    /// Video capture and pick always give null or an empty list, as a cancelled picker does, and
    /// open no camera or gallery.
    /// </summary>
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
}

public sealed class DeviceDialer : IPhoneDialer
{
    readonly Action<string> _print;
    public DeviceDialer(Action<string> print) => _print = print;
    public bool IsSupported => true;
    /// <summary>
    /// This only prints the number, where MAUI opens the phone's dial screen with it.
    /// </summary>
    public void Open(string number) => _print("dial: " + number);
}
