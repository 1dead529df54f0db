// Stand-in for the Android platform: contexts and intents.
using Android.Runtime;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, ClearTop = 0x4000000, SingleTop = 0x20000000 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    public class ComponentName : Java.Lang.Object { }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryHome = "android.intent.category.HOME";
        public const string CategoryAppEmail = "android.intent.category.APP_EMAIL";

        public Intent(string action) => Action = action;
        public Intent(string action, Android.Net.Uri? uri) : this(action) => Data = uri;
        public Intent(Context context, Type type) => Component = type;

        public string? Action { get; }
        public Android.Net.Uri? Data { get; set; }
        public Type? Component { get; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new();
        public Dictionary<string, string> Extras { get; } = new();

        /// <summary>
        /// A repeated category is added again here; Android keeps a set, so each appears once.
        /// </summary>
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        /// <summary>
        /// A null value becomes an empty string here, so GetStringExtra returns that where Android
        /// returns null.
        /// </summary>
        public Intent PutExtra(string name, string? value) { Extras[name] = value ?? ""; return this; }
        public string? GetStringExtra(string name) => Extras.GetValueOrDefault(name);
    }

    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string LocationService = "location";

        public string PackageName => Phone.PackageName;

        public virtual object? GetSystemService(string name) => name switch
        {
            NotificationService => new Android.App.NotificationManager(),
            LocationService => new Android.Locations.LocationManager(),
            _ => null
        };

        public Java.IO.File? GetExternalFilesDir(string? type)
        {
            var path = Path.Combine(Phone.DataDirectory, "external", type ?? "files");
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public Java.IO.File FilesDir => new(Directory.CreateDirectory(Path.Combine(Phone.DataDirectory, "files")).FullName);

        public virtual void StartActivity(Intent intent) => Phone.StartActivity(intent);
        /// <summary>
        /// The service starts at once on the calling thread here; Android returns first and starts
        /// it later on the main thread.
        /// </summary>
        public ComponentName StartForegroundService(Intent intent) { Phone.StartService(this, intent); return new ComponentName(); }
        public ComponentName StartService(Intent intent) => StartForegroundService(intent);
        public bool StopService(Intent intent) => Phone.StopService(intent);
    }

    public class ContextWrapper : Context { }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, SensorLandscape = 6, SensorPortrait = 7 }
    public enum Permission { Denied = -1, Granted = 0 }
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400, UiMode = 0x200, ScreenLayout = 0x100, SmallestScreenSize = 0x800, Density = 0x1000 }
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) => _text = text;
        public static Uri Parse(string text) => new(text);
        /// <summary>
        /// The parts are joined as given here; Android's FromParts encodes the scheme-specific part
        /// and the fragment.
        /// </summary>
        public static Uri FromParts(string scheme, string ssp, string? fragment) => new($"{scheme}:{ssp}{(fragment is null ? "" : "#" + fragment)}");
        public override string ToString() => _text;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Lollipop = 21, Oreo = 26, S = 31, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 34 here, not the device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public bool IsProviderEnabled(string provider) => provider == GpsProvider && Phone.GpsEnabled;
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter? DefaultAdapter { get; } = new();
        public bool IsEnabled => Phone.BluetoothEnabled;
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;
        private Toast(string text) => _text = text;
        public static Toast MakeText(Android.Content.Context? context, string text, ToastLength duration) => new(text);
        public void Show() => Phone.Show("Toast: " + _text);
    }
}

namespace Android.Webkit
{
    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object? value); }

    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager? Instance { get; } = new();
        /// <summary>Clears the web view's cookies, i.e. signs it out of the web pages.</summary>
        public void RemoveAllCookies(IValueCallback? callback)
        {
            Cookies = new();
            // The callback gets null here; Android passes a Boolean telling whether any cookie was
            // removed.
            callback?.OnReceiveValue(null);
        }
        /// <summary>The cookies of the phone's web view, shared with the device's web view.</summary>
        public static System.Net.CookieContainer Cookies { get; private set; } = new();
    }
}
