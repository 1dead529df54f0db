// Stand-in for the phone: what MAUI Essentials asks of the platform, answered by the device.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;

namespace RensaZa.Device;

internal static class Essentials
{
    /// <summary>Hands the implementations to Essentials through its internal setters.</summary>
    public static void Install(Handset phone)
    {
        var preferences = new FilePreferences(Path.Combine(phone.DataDirectory, "preferences.json"));
        var appInfo = new PhoneAppInfo(phone);
        Set(typeof(FileSystem), new PhoneFileSystem(phone.DataDirectory));
        Set(typeof(Preferences), preferences);
        Set(typeof(Connectivity), phone.Network);
        Set(typeof(DeviceInfo), new PhoneDeviceInfo());
        Set(typeof(AppInfo), appInfo);
        Set(typeof(Geolocation), phone.Gps);
        var opener = new Opener(phone);
        Set(typeof(Browser), opener);
        Set(typeof(Launcher), opener);
        Set(typeof(Microsoft.Maui.ApplicationModel.Map), opener);
        Set(typeof(PhoneDialer), opener);
        Set(typeof(Clipboard), new PhoneClipboard());
        Set(typeof(TextToSpeech), new Speech(phone));
        var versionTracking = typeof(VersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation")!;
        Set(typeof(VersionTracking), Activator.CreateInstance(versionTracking, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, [preferences, appInfo], null)!);
        VersionTracking.Track();
    }

    private static void Set(Type essential, object implementation)
    {
        var setter = essential.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .First(m => m.Name is "SetCurrent" or "SetDefault" && m.GetParameters().Length == 1);
        setter.Invoke(null, [implementation]);
    }
}

internal class PhoneFileSystem : IFileSystem
{
    private readonly string _root;

    public PhoneFileSystem(string root) => _root = root;

    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(_root, "cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(_root, "files")).FullName;
    /// <summary>
    /// Always fails, where MAUI on Android opens the asset packaged with the app; the next member
    /// likewise reports every package file as missing.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromException<Stream>(new FileNotFoundException(filename));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

/// <summary>Preferences kept in a JSON file of the data folder, so they survive restarts.</summary>
internal class FilePreferences : IPreferences
{
    private readonly string _file;
    private readonly Dictionary<string, JsonElement> _values;

    public FilePreferences(string file)
    {
        _file = file;
        _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? new() : new();
    }

    private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_values) { _values.Remove(Key(key, sharedName)); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_values)
        {
            foreach (var key in _values.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                _values.Remove(key);
            Save();
        }
    }

    /// <summary>
    /// Any type that JSON can round-trip is stored, whereas MAUI's preferences throw
    /// NotSupportedException for types outside their supported primitives.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values)
        {
            if (value is null) _values.Remove(Key(key, sharedName));
            else _values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;
    }

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_values));
}

/// <summary>The phone's network; the device's "network" command switches it.</summary>
public class PhoneNetwork : IConnectivity
{
    private NetworkAccess _access = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => _access == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];

    public NetworkAccess NetworkAccess
    {
        get => _access;
        set
        {
            _access = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
        }
    }

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

/// <summary>
/// All values are fixed, where MAUI reads them from the device it runs on.
/// </summary>
internal class PhoneDeviceInfo : IDeviceInfo
{
    public string Model => "Stand-in";
    public string Manufacturer => "RensaZa Device";
    public string Name => "Testgerät";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal class PhoneAppInfo : IAppInfo
{
    private readonly Handset _phone;

    public PhoneAppInfo(Handset phone) => _phone = phone;

    public string PackageName => Android.Runtime.Phone.PackageName;
    public string Name => "RensaZa";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => _phone.ShowSystem("Einstellungen: " + PackageName);
}

/// <summary>The phone's GPS: fixes come from the device's "gps" command.</summary>
public class PhoneGps : IGeolocation
{
    private Location? _last;

    public bool IsListeningForeground { get; private set; }
    public bool IsEnabled => Android.Runtime.Phone.GpsEnabled;
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed;

    public void Fix(Location location)
    {
        _last = location;
        if (IsListeningForeground) LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(location));
    }

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(_last);
    /// <summary>
    /// The request's settings and the token are ignored, so the last fix passed to Fix comes back,
    /// or null before the first one, whereas MAUI asks the platform for a fresh location.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(_last);

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;
}

/// <summary>Browser, other apps, maps and the dialer: the device shows what was opened.</summary>
internal class Opener : IBrowser, ILauncher, IMap, IPhoneDialer
{
    private readonly Handset _phone;

    public Opener(Handset phone) => _phone = phone;

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Shown("Browser: " + uri);
    /// <summary>
    /// Always true, whereas MAUI asks the platform whether some app can handle the address.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Shown("Geöffnet: " + uri);
    public Task<bool> OpenAsync(OpenFileRequest request) => Shown("Geöffnet: " + request.File?.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task OpenAsync(double latitude, double longitude, MapLaunchOptions options) => Shown($"Karte: {latitude}, {longitude} ({options.Name})");
    public Task OpenAsync(Placemark placemark, MapLaunchOptions options) => Shown($"Karte: {placemark.Thoroughfare}, {placemark.CountryCode} ({options.Name})");
    public Task<bool> TryOpenAsync(double latitude, double longitude, MapLaunchOptions options) => Shown($"Karte: {latitude}, {longitude}");
    public Task<bool> TryOpenAsync(Placemark placemark, MapLaunchOptions options) => Shown($"Karte: {placemark.Thoroughfare}");
    public bool IsSupported => true;
    public void Open(string number) => _phone.ShowSystem("Telefon: " + number);

    private Task<bool> Shown(string line)
    {
        _phone.ShowSystem(line);
        return Task.FromResult(true);
    }
}

internal class PhoneClipboard : IClipboard
{
    /// <summary>
    /// The text lives only in this object, not in the system clipboard that MAUI uses.
    /// </summary>
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(_text);

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

internal class Speech : ITextToSpeech
{
    private readonly Handset _phone;

    public Speech(Handset phone) => _phone = phone;

    /// <summary>
    /// No locales are listed, and speaking only logs a line and finishes at once, ignoring options
    /// and cancellation, whereas MAUI speaks through the platform engine and completes when the
    /// text is done.
    /// </summary>
    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Enumerable.Empty<Locale>());

    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        _phone.ShowSystem("Sprachausgabe: " + text);
        return Task.CompletedTask;
    }
}
