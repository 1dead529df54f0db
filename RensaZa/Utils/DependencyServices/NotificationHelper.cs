/*
 * Posts a local Android notification that opens MainActivity when tapped and carries the title,
 * body and any extra data as intent extras. One method builds the intent, a one-shot pending
 * intent, the notification and, from Oreo on, a high-importance channel. It then posts the
 * notification under an id taken from a static counter. An optional timeout removes the
 * notification later, and older Android versions also get a toast or a delayed cancel.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using RensaZa.Droid;
using RensaZa.Utils.DependencyService;
using System;
using System.Collections.Generic;
using System.Threading;
using AlarmManager = Android.App.AlarmManager;
using ContextWrapper = Android.Content.ContextWrapper;
using Notification = Android.App.Notification;
using Task = System.Threading.Tasks.Task;

namespace RensaZa.Utils.DependencyServices;

internal class NotificationHelper : INotificationHelper
{
    private const string NotificationChannelId = "10023";
    /// <summary>
    /// Shared by every instance and starts at 0, so each notification posted in this process gets
    /// the next id.
    /// </summary>
    private static int _notificationId;
    private readonly Context _mContext;

    public NotificationHelper()
    {
        // The application context is used rather than an activity, so the helper works without any
        // activity on screen.
        _mContext = Android.App.Application.Context;
    }

    public void CreateNotification(string title, string body, TimeSpan timeOut, IDictionary<string, string> data)
    {
        try
        {

            var notifyIntent = new Intent(_mContext, typeof(MainActivity));
            notifyIntent.AddFlags(ActivityFlags.ClearTop);
            // The title becomes the extra's key and the body its value; a data entry with the same
            // key overwrites it because it is added afterwards.
            notifyIntent.PutExtra(title, body);
            if (data != null)
            {
                foreach (var entry in data)
                {
                    notifyIntent.PutExtra(entry.Key, entry.Value);

                }
            }
            // From Android 12 a PendingIntent must declare mutability; OneShot lets the tap fire
            // only once. The request code is the id this notification gets below, so each one
            // keeps its own intent and extras.
            var pendingFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S ?
                PendingIntentFlags.OneShot | PendingIntentFlags.Immutable :
                PendingIntentFlags.OneShot;

            var pendingIntent = PendingIntent.GetActivity(_mContext, _notificationId, notifyIntent, pendingFlags);

            var builder = new NotificationCompat.Builder(_mContext, NotificationChannelId);
            builder.SetContentTitle(title)
               .SetAutoCancel(true)
               .SetContentTitle(title)
               .SetContentText(body)
               .SetPriority(NotificationCompat.PriorityHigh)
               .SetVibrate([])
               .SetDefaults(NotificationCompat.DefaultAll)
               .SetVisibility(NotificationCompat.VisibilityPublic)
               .SetSmallIcon(Resource.Drawable.icon_notif)
               .SetStyle(new NotificationCompat.BigTextStyle().BigText(body))
               .SetContentIntent(pendingIntent);

            // Timeout.InfiniteTimeSpan means the notification is never removed automatically; any
            // other value is passed in milliseconds, so 30 seconds becomes 30000.
            if (timeOut != Timeout.InfiniteTimeSpan)
            {
                builder.SetTimeoutAfter((int)timeOut.TotalMilliseconds);
            }

            var notificationManager = _mContext.GetSystemService(Context.NotificationService) as Android.App.NotificationManager;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Oreo)
            {
                var notifChannel = new NotificationChannel(NotificationChannelId, title, Android.App.NotificationImportance.High);
                notifChannel.EnableLights(true);
                notifChannel.EnableVibration(true);
                notifChannel.SetShowBadge(true);
                notifChannel.Importance = Android.App.NotificationImportance.High;
                notifChannel.SetVibrationPattern(new long[] { 100, 200, 300, 400, 500, 400, 300, 200, 400 });
                if (notificationManager != null)
                {
                    // The channel id is set only when a manager exists to register the channel.
                    builder.SetChannelId(NotificationChannelId);
                    notificationManager.CreateNotificationChannel(notifChannel);
                }
            }
            // The post-increment posts this notification with the same id its pending intent used,
            // and leaves the next id for the following call.
            var myNotificationId = _notificationId++;
            notificationManager?.Notify(myNotificationId, builder.Build());


            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
                {
                    var toast = Android.Widget.Toast.MakeText(_mContext, $"{title}\n{body}", Android.Widget.ToastLength.Long);
                    toast?.Show();
                });
            }
            // Before Oreo the notification is cancelled by a background delay instead.
            // InfiniteTimeSpan is negative, so it fails the greater-than-zero test and is never
            // cancelled.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Oreo && timeOut > TimeSpan.Zero)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(timeOut);
                    notificationManager?.Cancel(myNotificationId);
                });
            }

        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so a failed post gives the caller no signal.
            LogUtils.Log(ex.ToString());
        }
    }
}
