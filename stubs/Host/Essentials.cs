// Host stand-in for the MAUI platform: MAUI Essentials on Linux. The net10.0 Essentials throw
// NotImplementedInReferenceAssemblyException; a platform installs its own implementations through
// internal hooks (Preferences.SetDefault, FileSystem.SetCurrent, ...), which this file calls by
// reflection. Preferences and secure storage persist as files under the data folder.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Host;

/// <summary>The data folder: EUREKA_DATA_DIR, else ~/.eureka.</summary>
public static class DataFolder
{
    public static string Resolve(string? explicitPath = null)
    {
        var path = explicitPath;
        if (string.IsNullOrWhiteSpace(path)) path = Environment.GetEnvironmentVariable("EUREKA_DATA_DIR");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".eureka");
        return Path.GetFullPath(path);
    }
}

/// <summary>Installs the stand-in Essentials into MAUI's static facades (once a process).</summary>
internal static class Essentials
{
    public static readonly FilePreferences Preferences = new();
    public static readonly FileSecureStorage SecureStorage = new();
    public static readonly HostFileSystem FileSystem = new();
    public static readonly HostConnectivity Connectivity = new();
    public static readonly HostAppInfo AppInfo = new();
    public static readonly HostDeviceInfo DeviceInfo = new();
    public static readonly HostBrowser Browser = new();

    private static bool s_installed;

    /// <summary>Points every implementation at the data folder; installs them the first time.</summary>
    public static void Install(string dataDir, bool offline)
    {
        Directory.CreateDirectory(dataDir);
        Preferences.Open(Path.Combine(dataDir, "preferences.json"));
        SecureStorage.Open(Path.Combine(dataDir, "secure-storage.json"));
        FileSystem.Open(Path.Combine(dataDir, "appdata"), Path.Combine(dataDir, "cache"));
        Connectivity.Reset(!offline);
        Browser.Opened.Clear();

        if (s_installed) return;
        s_installed = true;
        Set(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        Set(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", SecureStorage);
        Set(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", FileSystem);
        Set(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
        Set(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", AppInfo);
        Set(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", DeviceInfo);
        Set(typeof(Microsoft.Maui.ApplicationModel.Browser), "SetDefault", Browser);
    }

    /// <summary>MainThread.SetCustomImplementation(isMainThread, beginInvokeOnMainThread).</summary>
    public static void SetMainThread(Func<bool> isMainThread, Action<Action> beginInvoke) =>
        Invoke(typeof(MainThread), "SetCustomImplementation", isMainThread, beginInvoke);

    private static void Set(Type facade, string hook, object implementation) => Invoke(facade, hook, implementation);

    private static void Invoke(Type type, string name, params object[] args)
    {
        var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, name);
        method.Invoke(null, args);
    }

    /// <summary>Writes through a temporary file, so a crash never leaves half a file.</summary>
    internal static void WriteAtomically(string path, string text, bool privateFile)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        if (privateFile && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>Preferences as a JSON file: shared container name → key → value (Windows' value kinds).</summary>
public sealed class FilePreferences : IPreferences
{
    private const string DefaultContainer = "";
    private readonly object _gate = new();
    private Dictionary<string, Dictionary<string, string>> _data = new();
    private string _path = "";

    internal void Open(string path)
    {
        lock (_gate)
        {
            _path = path;
            _data = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return Container(sharedName, false)?.ContainsKey(key) == true;
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate)
        {
            if (Container(sharedName, false)?.Remove(key) == true) Save();
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_gate)
        {
            if (_data.Remove(sharedName ?? DefaultContainer)) Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            if (value is null)
                Container(sharedName, false)?.Remove(key);
            else
                Container(sharedName, true)![key] = Format(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text = null;
        lock (_gate)
        {
            if (Container(sharedName, false)?.TryGetValue(key, out text) != true) return defaultValue;
        }
        try
        {
            return (T)Parse(text!, typeof(T));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return defaultValue;
        }
    }

    private Dictionary<string, string>? Container(string? sharedName, bool create)
    {
        var name = sharedName ?? DefaultContainer;
        if (_data.TryGetValue(name, out var c)) return c;
        if (!create) return null;
        return _data[name] = new Dictionary<string, string>();
    }

    private void Save() =>
        Essentials.WriteAtomically(_path, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }), false);

    private static string Format(object value) => value switch
    {
        DateTime dt => dt.ToBinary().ToString(CultureInfo.InvariantCulture), // as Windows stores it
        DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    private static object Parse(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string)) return text;
        if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(bool)) return bool.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

/// <summary>Secure storage as a JSON file readable only by the user.</summary>
public sealed class FileSecureStorage : ISecureStorage
{
    private readonly object _gate = new();
    private Dictionary<string, string> _data = new();
    private string _path = "";

    internal void Open(string path)
    {
        lock (_gate)
        {
            _path = path;
            _data = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }

    public Task<string?> GetAsync(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_gate) return Task.FromResult(_data.TryGetValue(key, out var v) ? v : null);
    }

    public Task SetAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            _data[key] = value;
            Save();
        }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (_gate)
        {
            if (!_data.Remove(key)) return false;
            Save();
            return true;
        }
    }

    public void RemoveAll()
    {
        lock (_gate)
        {
            _data.Clear();
            Save();
        }
    }

    private void Save() =>
        Essentials.WriteAtomically(_path, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }), true);
}

/// <summary>App data and cache folders under the data folder; package files beside the program.</summary>
public sealed class HostFileSystem : IFileSystem
{
    public string AppDataDirectory { get; private set; } = "";
    public string CacheDirectory { get; private set; } = "";

    internal void Open(string appData, string cache)
    {
        Directory.CreateDirectory(appData);
        Directory.CreateDirectory(cache);
        AppDataDirectory = appData;
        CacheDirectory = cache;
    }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

    private static string PackagePath(string filename) =>
        Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', Path.DirectorySeparatorChar));
}

/// <summary>Online (Internet over Ethernet) or offline, switched by <see cref="Network.SetOnline"/>.</summary>
public sealed class HostConnectivity : IConnectivity
{
    private volatile bool _online = true;

    public NetworkAccess NetworkAccess => _online ? NetworkAccess.Internet : NetworkAccess.None;
    /// <summary>
    /// Being online always gives a single Ethernet profile, where MAUI's Connectivity reports the
    /// connection profiles the machine really has.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        _online ? new[] { ConnectionProfile.Ethernet } : Array.Empty<ConnectionProfile>();
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    internal void Reset(bool online) => _online = online;

    internal void Set(bool online)
    {
        if (_online == online) return;
        _online = online;
        Console.WriteLine($"[network] {(online ? "online" : "offline")}");
        // As on Windows, the change is reported on the calling (non-UI) thread.
        ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

/// <summary>The Windows package's identity: Eureka 1.2.1.0 (AppVersionHelper's Windows version).</summary>
public sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "Eureka";
    public string Name => "Eureka";
    public string VersionString => Version.ToString();
    /// <summary>
    /// The version is a fixed value here, where MAUI's AppInfo reads it from the installed app
    /// package.
    /// </summary>
    public Version Version { get; } = new(1, 2, 1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture); // as Windows: Package Id Version.Build
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Only a line is printed, where MAUI's AppInfo opens the system settings page for the app.
    /// </summary>
    public void ShowSettingsUI() => Console.WriteLine("[settings] app settings requested");
}

/// <summary>A Windows desktop: DeviceInfo.Platform is WinUI.</summary>
public sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// The model and manufacturer are fixed strings and the platform is always WinUI, whatever
    /// machine this runs on, where MAUI's DeviceInfo reports the device it actually runs on.
    /// </summary>
    public string Model => "Host stand-in";
    public string Manufacturer => "Eureka";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>The browser prints the address it was asked to open and records it.</summary>
public sealed class HostBrowser : IBrowser
{
    internal readonly RecordList<string> Opened = new();

    /// <summary>
    /// Nothing is launched and the options are ignored: the address is printed and recorded and the
    /// answer is always true, where MAUI's Browser hands the address to the system browser.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Console.WriteLine($"[browser] {uri.AbsoluteUri}");
        Opened.Add(uri.AbsoluteUri);
        return Task.FromResult(true);
    }
}
