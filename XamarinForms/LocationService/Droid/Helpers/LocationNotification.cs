using Android.App;
using Android.Content;
using AndroidX.Core.App;
using RensaZa.Droid;

namespace XamarinForms.LocationService.Droid.Helpers
{
    /// <summary>
    /// The notification shown while the location service records a drive; tapping it opens the app.
    /// </summary>
    public class LocationNotification : INotification
    {
        private const string ChannelId = "location";

        public Notification ReturnNotif()
        {
            var context = Android.App.Application.Context;
            var manager = context.GetSystemService(Context.NotificationService) as NotificationManager;
            manager?.CreateNotificationChannel(new NotificationChannel(ChannelId, "Aufzeichnung", NotificationImportance.Low));

            var intent = new Intent(context, typeof(MainActivity)).AddFlags(ActivityFlags.SingleTop);
            return new NotificationCompat.Builder(context, ChannelId)
                .SetContentTitle("RensaZa")
                .SetContentText("Ihre Fahrt wird aufgezeichnet")
                .SetSmallIcon(RensaZa.Droid.Resource.Drawable.icon_notif)
                .SetOngoing(true)
                .SetContentIntent(PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.Immutable))
                .Build();
        }
    }
}
