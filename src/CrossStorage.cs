/*
 * Stores app data through the MAUI platform stores. CrossStorageSecure keeps JSON in
 * SecureStorage, CrossStorageLocalMachine keeps JSON in Preferences, and CrossStorage layers files
 * and log entries on top of Preferences under the "Files." and "Log." key prefixes.
 * CrossStorageImageSource lets an Image show a stored file by loading its bytes when the image
 * asks for its stream. File and log calls go through App.CrossStorage rather than the instance
 * they are called on.
 */
using Akavache;
using Newtonsoft.Json;

namespace MauiRouteApp;

public class CrossStorage
{
    public CrossStorage()
    {
        Secure = new CrossStorageSecure();
        LocalMachine = new CrossStorageLocalMachine();
    }

    public CrossStorageSecure Secure { get; set; }
    public CrossStorageLocalMachine LocalMachine { get; private set; }

    /// <summary>
    /// Deletes from the app data directory and from the preferences store that SaveFile writes to.
    /// </summary>
    public Task DeleteFile(string name)
    {
        var path = Path.Combine(FileSystem.AppDataDirectory, name);

        if (File.Exists(path))
            File.Delete(path);

        App.CrossStorage.LocalMachine.InvalidateObject<byte[]?>("Files." + name);

        return Task.CompletedTask;
    }

    public ImageSource ImageSourceFromFile(string name)
    {
        return new CrossStorageImageSource { FileName = name };
    }

    public async Task Log(string message)
    {
        // Each log entry gets its own key from the current local time, to the tick, so messages
        // of the same second do not overwrite each other.
        await App.CrossStorage.LocalMachine.InsertObject($"Log.{DateTime.Now:o}", message);
    }

    public async Task<byte[]?> LoadFile(string name)
    {
        // A missing key yields null through the default factory rather than an exception.
        return await App.CrossStorage.LocalMachine.GetObject<byte[]?>("Files." + name, () => { return null; });
    }

    public async Task SaveFile(string name, byte[] buffer)
    {
        // The bytes go through Newtonsoft serialization, so Preferences holds them as a Base64
        // JSON string.
        await App.CrossStorage.LocalMachine.InsertObject("Files." + name, buffer);
    }

    public void Shutdown()
    {
        // Initializing first ensures the Akavache caches exist before Shutdown, and Wait blocks
        // the calling thread until shutdown finishes.
        BlobCache.EnsureInitialized();

        BlobCache.Shutdown().Wait();
    }
}

public class CrossStorageImageSource : StreamImageSource
{
    private string? _fileName;

    public CrossStorageImageSource()
    {
        // The stream is built on demand, each time the image loads, from whatever FileName holds
        // at that moment.
        Stream = cancellationToken => GetBytes(cancellationToken);
    }

    public string? FileName
    {
        get => _fileName;
        set
        {
            _fileName = value;
            // Raising the change lets a bound Image reload with the new file.
            OnSourceChanged();
        }
    }

    public async Task<Stream> GetBytes(CancellationToken userToken)
    {
        using var tokenSource = new CancellationTokenSource();
        using var registration = userToken.Register(tokenSource.Cancel);

        var data = await App.CrossStorage.LoadFile(FileName);
        // A name with no stored bytes fails the load with an exception rather than returning an
        // empty stream.
        if (data == null) throw new Exception("Missing file");
        return new MemoryStream(data);
    }
}

public class CrossStorageSecure
{
    public async Task<T?> GetObject<T>(string key, Func<T?> defaultValue)
    {
        Console.WriteLine("GetObject called for key: " + key);
        try
        {
            var json = await SecureStorage.GetAsync(key);
            Console.WriteLine("Retrieved JSON for key: " + key);
            // A missing key gives the default factory's value, while a stored JSON null gives
            // default(T) instead.
            return json != null ? JsonConvert.DeserializeObject<T>(json) : defaultValue();
        }
        catch (Exception ex)
        {
            // Any failure, including unreadable secure storage or JSON that does not fit T, falls
            // back to the default value.
            Console.WriteLine("Exception in GetObject: " + ex.Message);
            return defaultValue();
        }
    }

    public async Task InsertObject<T>(string key, T value)
    {
        Console.WriteLine("InsertObject called for key: " + key);
        try
        {
            var json = JsonConvert.SerializeObject(value);
            Console.WriteLine("Serialized JSON for key: " + key);
            await SecureStorage.SetAsync(key, json);
            Console.WriteLine("Object inserted successfully");
        }
        catch (Exception ex)
        {
            // Failures are only written to the console, so the returned task completes normally
            // even when nothing was saved.
            Console.WriteLine("Exception in InsertObject: " + ex.Message);
        }
    }

    public Task InvalidateObject<T>(string key)
    {
        Console.WriteLine("InvalidateObject called for key: " + key);
        try
        {
            SecureStorage.Remove(key);
            Console.WriteLine("Object invalidated successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception in InvalidateObject: " + ex.Message);
        }

        return Task.CompletedTask;
    }
}

public class CrossStorageLocalMachine
{
    public Task<string> GetString(string key, Func<string> defaultValue)
    {
        // The default factory runs only when the key is absent.
        return Task.FromResult(Preferences.Get(key, null) ?? defaultValue());
    }

    public Task<T?> GetObject<T>(string key, Func<T?> defaultValue)
    {
        var json = Preferences.Get(key, null);
        // As in the secure store, a stored JSON null comes back as default(T), not as the
        // factory's value.
        return Task.FromResult(json != null ? JsonConvert.DeserializeObject<T>(json) : defaultValue());
    }

    public Task InsertObject<T>(string key, T value)
    {
        var json = JsonConvert.SerializeObject(value);
        Preferences.Set(key, json);
        return Task.CompletedTask;
    }

    public void InvalidateObject<T>(string key)
    {
        Preferences.Remove(key);
    }

    public async Task<byte[]> DownloadUrl(string url, DateTimeOffset cacheExpiration)
    {
        using (var httpClient = new HttpClient())
        {
            var response = await httpClient.GetAsync(url);
            // Each call sends a new GET; a non-success status throws HttpRequestException before
            // the body is read.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
