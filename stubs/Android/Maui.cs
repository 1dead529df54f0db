// Stand-in for MAUI's Android platform: builds the app in the application and its window in the activity.
using Android.OS;
using Android.Runtime;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Microsoft.Maui.Controls.DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, FontNamedSizeService>();
            Current = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>Android's sizes for the named font sizes.</summary>
    internal class FontNamedSizeService : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(Microsoft.Maui.Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            Microsoft.Maui.Controls.NamedSize.Micro => 10,
            Microsoft.Maui.Controls.NamedSize.Small or Microsoft.Maui.Controls.NamedSize.Header => 14,
            Microsoft.Maui.Controls.NamedSize.Medium => 17,
            Microsoft.Maui.Controls.NamedSize.Large => 22,
            Microsoft.Maui.Controls.NamedSize.Body or Microsoft.Maui.Controls.NamedSize.Subtitle => 16,
            Microsoft.Maui.Controls.NamedSize.Title => 24,
            Microsoft.Maui.Controls.NamedSize.Caption => 12,
            _ => 14
        };
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        private IWindow? _window;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _window = MauiApplication.Current.Application.CreateWindow(null);
            var handler = new ActivityWindowHandler(this);
            handler.SetMauiContext(new MauiContext(MauiApplication.Current.Services));
            _window.Handler = handler;
            _window.Created();
            _window.Activated();
        }

        /// <summary>
        /// Each resume raises Resumed here; MAUI on Android raises Activated on resume and Resumed
        /// only after a restart.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            _window?.Resumed();
        }

        /// <summary>
        /// Pausing raises Stopped here; MAUI raises Deactivated on pause and Stopped when the
        /// activity stops.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            _window?.Stopped();
        }
    }

    /// <summary>Connects the window to the activity that shows it; its context serves animations and handlers.</summary>
    internal class ActivityWindowHandler : Microsoft.Maui.Handlers.ElementHandler<IWindow, Android.App.Activity>
    {
        private readonly Android.App.Activity _activity;

        public ActivityWindowHandler(Android.App.Activity activity) : base(new PropertyMapper<IWindow, ActivityWindowHandler>()) => _activity = activity;

        protected override Android.App.Activity CreatePlatformElement() => _activity;
    }
}

namespace Com.Android.Installreferrer.Api
{
    public interface IInstallReferrerStateListener
    {
        void OnInstallReferrerSetupFinished(int responseCode);
        void OnInstallReferrerServiceDisconnected();
    }

    public class ReferrerDetails : Java.Lang.Object
    {
        internal ReferrerDetails(string referrer) => InstallReferrer = referrer;
        public string InstallReferrer { get; }
    }

    /// <summary>The store's record of where the app was installed from.</summary>
    public class InstallReferrerClient : Java.Lang.Object
    {
        public static class InstallReferrerResponse
        {
            public const int Ok = 0;
            public const int ServiceUnavailable = 1;
            public const int FeatureNotSupported = 2;
        }

        public static Builder NewBuilder(global::Android.Content.Context context) => new();

        /// <summary>
        /// Gives a result without a connection here; the Play Install Referrer library throws
        /// unless StartConnection has finished.
        /// </summary>
        public ReferrerDetails InstallReferrer => new(Phone.InstallReferrer ?? "");

        public void StartConnection(IInstallReferrerStateListener listener) =>
            Task.Run(() => listener.OnInstallReferrerSetupFinished(Phone.InstallReferrer is null ? InstallReferrerResponse.FeatureNotSupported : InstallReferrerResponse.Ok));

        /// <summary>
        /// Does nothing here; the library unbinds from the store's service.
        /// </summary>
        public void EndConnection() { }

        public class Builder : Java.Lang.Object
        {
            public InstallReferrerClient Build() => new();
        }
    }
}
