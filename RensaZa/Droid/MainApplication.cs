/*
 * Android application class that registers the platform services before MAUI starts, then builds
 * the app through MauiProgram.
 */
using Android.App;
using Android.Runtime;
using RensaZa.Utils.DependencyService;
using RensaZa.Utils.DependencyServices;
using XamarinForms.LocationService.Droid.Helpers;

namespace RensaZa.Droid
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
        }

        /// <summary>
        /// Called by the MAUI base class to get the app it hosts.
        /// </summary>
        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        public override void OnCreate()
        {
            // base.OnCreate builds the App, whose constructor already uses these services.
            DependencyService.Register<ICrossPlatform, CrossPlatform>();
            // Registrations bind each interface to its Android class for later resolution.
            DependencyService.Register<INotificationHelper, NotificationHelper>();
            DependencyService.Register<IGpsDependencyService, GpsDependencyService>();
            DependencyService.Register<INotification, LocationNotification>();
            base.OnCreate();
        }
    }
}
