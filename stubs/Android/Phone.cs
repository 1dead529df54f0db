// Stand-in for the Android platform: the phone's system side that the device program drives.
using Android.App;
using Android.Content;

namespace Android.Runtime;

public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

public static class ResourceIdManager
{
    public static void UpdateIdValues() { }
}

/// <summary>
/// System state the device program sets (data folder, radios, insets, referrer) and what the
/// system shows beside the app (toasts, notifications, dialogs, other apps opened).
/// </summary>
public static class Phone
{
    private static readonly Dictionary<Type, Service> RunningServices = new();

    public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "android");
    public static string PackageName { get; set; } = "rensaza";
    public static bool BluetoothEnabled { get; set; } = true;
    public static bool GpsEnabled { get; set; } = true;
    public static int StatusBarHeight { get; set; } = 24;
    public static int NavigationBarHeight { get; set; } = 48;
    /// <summary>The referrer the store hands over at the first start, e.g. a sign-in link.</summary>
    public static string? InstallReferrer { get; set; }
    public static Activity? ForegroundActivity { get; internal set; }

    /// <summary>A line the system shows over the app: a toast, another app that opened, a setting.</summary>
    public static event Action<string>? Shown;

    internal static void Show(string line) => Shown?.Invoke(line);

    internal static void StartActivity(Intent intent)
    {
        if (intent.Component != null && ForegroundActivity?.GetType() == intent.Component)
            new Instrumentation().CallActivityOnNewIntent(ForegroundActivity, intent);
        else if (intent.Categories.Contains(Intent.CategoryHome))
        {
            if (ForegroundActivity != null) new Instrumentation().CallActivityOnPause(ForegroundActivity);
            Show("Startbildschirm (App im Hintergrund)");
        }
        else
            Show($"Geöffnet: {intent.Action}{(intent.Data is null ? "" : " " + intent.Data)}{string.Concat(intent.Categories.Select(c => " " + c))}");
    }

    internal static void StartService(Context context, Intent intent)
    {
        var type = intent.Component!;
        Service? service;
        lock (RunningServices)
        {
            if (!RunningServices.TryGetValue(type, out service))
            {
                service = (Service)Activator.CreateInstance(type)!;
                RunningServices[type] = service;
                service.OnCreate();
            }
        }
        service.OnStartCommand(intent, 0, 1);
    }

    internal static bool StopService(Intent intent)
    {
        Service? service;
        lock (RunningServices)
            if (!RunningServices.Remove(intent.Component!, out service)) return false;
        service.OnDestroy();
        return true;
    }

    public static bool IsServiceRunning(Type type)
    {
        lock (RunningServices) return RunningServices.ContainsKey(type);
    }
}
