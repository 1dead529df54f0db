/*
 * Keeps location tracking running as an Android foreground service. OnCreate promotes the service
 * to the foreground with a notification from the dependency service, each start command calls
 * Location.Start, and OnDestroy calls Location.Stop. Binding is refused, so clients control it
 * only by starting and stopping it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using XamarinForms.LocationService.Droid.Helpers;
using Location = RensaZa.Utils.Service.LocationService;

namespace XamarinForms.LocationService.Droid.Services
{
    //https://docs.microsoft.com/en-us/xamarin/xamarin-forms/app-fundamentals/services/dependency-service/introduction?tabs=macos
    [Service]
    public class AndroidLocationService : Service
    {
        public const int SERVICE_RUNNING_NOTIFICATION_ID = 10000;

        public AndroidLocationService()
        {
        }
        public override void OnCreate()
        {
            var notif = DependencyService.Get<INotification>().ReturnNotif();
            StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notif);
            base.OnCreate();
        }
        
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Android.Content.Intent intent, StartCommandFlags flags, int startId)
        {
            Location.Start();

            // Sticky asks Android to recreate the service after the system kills it.
            return StartCommandResult.Sticky;
        }

        public override void OnDestroy()
        {
            Location.Stop();
            base.OnDestroy();
        }
    }
}
