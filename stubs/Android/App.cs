// Stand-in for the Android platform: application, activities, services and notifications.
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string? Theme { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public Android.Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() => Context = this;
        public Application(IntPtr handle, JniHandleOwnership transfer) : this() { }

        /// <summary>The running application; a plain context until one is created.</summary>
        public static Context Context { get; private set; } = new ContextWrapper();

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        private Android.Content.PM.ScreenOrientation _requestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;

        public Android.Content.PM.ScreenOrientation RequestedOrientation
        {
            get => _requestedOrientation;
            set
            {
                _requestedOrientation = value;
                Phone.Show($"Ausrichtung: {value}");
            }
        }

        public Android.Views.Window Window { get; } = new();

        protected virtual void OnCreate(Bundle? savedInstanceState) => Phone.ForegroundActivity = this;
        protected virtual void OnNewIntent(Intent? intent) { }
        protected virtual void OnResume() => Phone.ForegroundActivity = this;
        protected virtual void OnPause() { }

        internal void PerformCreate(Bundle? state) => OnCreate(state);
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
    }

    /// <summary>Runs the lifecycle calls as the system does.</summary>
    public class Instrumentation : Java.Lang.Object
    {
        public void CallApplicationOnCreate(Application app) => app.OnCreate();
        public void CallActivityOnCreate(Activity activity, Bundle? state) => activity.PerformCreate(state);
        public void CallActivityOnNewIntent(Activity activity, Intent intent) => activity.PerformNewIntent(intent);
        public void CallActivityOnResume(Activity activity) => activity.PerformResume();
        public void CallActivityOnPause(Activity activity) => activity.PerformPause();
    }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : ContextWrapper
    {
        private int _foregroundId;

        public virtual void OnCreate() { }
        public abstract IBinder? OnBind(Intent intent);
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public virtual void OnDestroy()
        {
            if (_foregroundId != 0) new NotificationManager().Cancel(_foregroundId);
        }

        public void StartForeground(int id, Notification notification)
        {
            _foregroundId = id;
            notification.Ongoing = true;
            new NotificationManager().Notify(id, notification);
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string? Title { get; init; }
        public string? Text { get; init; }
        public string? ChannelId { get; init; }
        public PendingIntent? ContentIntent { get; init; }
        public bool AutoCancel { get; init; }
        public bool Ongoing { get; set; }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; set; }
        public void EnableLights(bool lights) { }
        public void EnableVibration(bool vibration) { }
        public void SetShowBadge(bool showBadge) { }
        public void SetVibrationPattern(long[] pattern) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        private static readonly List<(int Id, Notification Notification)> Posted = new();

        /// <summary>The notifications in the status bar, oldest first.</summary>
        public static IReadOnlyList<Notification> Active
        {
            get { lock (Posted) return Posted.Select(p => p.Notification).ToList(); }
        }

        public void CreateNotificationChannel(NotificationChannel channel) { }

        public void Notify(int id, Notification notification)
        {
            lock (Posted)
            {
                Posted.RemoveAll(p => p.Id == id);
                Posted.Add((id, notification));
            }
            Phone.Show($"Benachrichtigung: {notification.Title} – {notification.Text}");
        }

        public void Cancel(int id)
        {
            lock (Posted) Posted.RemoveAll(p => p.Id == id);
        }

        /// <summary>The user taps the newest notification that can be tapped.</summary>
        public static bool TapNewest()
        {
            (int Id, Notification Notification) tapped;
            lock (Posted)
            {
                tapped = Posted.LastOrDefault(p => p.Notification.ContentIntent != null);
                if (tapped.Notification == null) return false;
                if (tapped.Notification.AutoCancel) Posted.Remove(tapped);
            }
            tapped.Notification.ContentIntent!.Send();
            return true;
        }
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000, OneShot = 0x40000000 }

    public class PendingIntent : Java.Lang.Object
    {
        private readonly Context _context;
        private readonly Intent _intent;

        private PendingIntent(Context context, Intent intent)
        {
            _context = context;
            _intent = intent;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, intent);

        public void Send() => _context.StartActivity(_intent);
    }

    public class AlarmManager : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ForegroundService { TypeNone = 0, TypeLocation = 8 }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400 }

    public class WindowInsets : Java.Lang.Object
    {
        public int SystemWindowInsetTop => Phone.StatusBarHeight;
        public int SystemWindowInsetBottom => Phone.NavigationBarHeight;
    }

    public class View : Java.Lang.Object
    {
        public WindowInsets RootWindowInsets { get; } = new();
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new();
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }
}
