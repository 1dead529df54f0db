// Stand-in for Plugin.Firebase.CloudMessaging (not served): topic subscriptions and the push
// messages the device delivers, shown as notifications that open the app when tapped.
using Android.App;
using Android.Content;
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace Plugin.Firebase.CloudMessaging
{
    public class FCMNotification
    {
        public FCMNotification(string? title, string? body)
        {
            Title = title;
            Body = body;
        }

        public string? Title { get; }
        public string? Body { get; }
    }

    public interface IFirebaseCloudMessaging
    {
        event EventHandler<FCMNotificationReceivedEventArgs> NotificationReceived;
        event EventHandler<FCMNotificationTappedEventArgs> NotificationTapped;
        Task CheckIfValidAsync();
        Task SubscribeToTopicAsync(string topic);
        Task UnsubscribeFromTopicAsync(string topic);
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current => FirebaseCloudMessagingImplementation.Instance;
    }

    public class FirebaseCloudMessagingImplementation : IFirebaseCloudMessaging
    {
        private const string TitleExtra = "fcm_title", BodyExtra = "fcm_body";
        private static int _notificationId = 20000;
        private readonly HashSet<string> _topics = new();

        internal static FirebaseCloudMessagingImplementation Instance { get; } = new();

        public event EventHandler<FCMNotificationReceivedEventArgs>? NotificationReceived;
        public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

        /// <summary>The topics this phone receives messages for.</summary>
        public static IReadOnlyCollection<string> Topics
        {
            get { lock (Instance._topics) return Instance._topics.ToList(); }
        }

        /// <summary>
        /// Completes at once without checking anything, whereas the plugin checks that the device
        /// has Google Play services available for Firebase messaging.
        /// </summary>
        public Task CheckIfValidAsync() => Task.CompletedTask;

        /// <summary>
        /// Only records the topic on this phone, so nothing reaches a server and the call cannot
        /// fail; the plugin asks Firebase to subscribe the device instead.
        /// </summary>
        public Task SubscribeToTopicAsync(string topic)
        {
            lock (_topics) _topics.Add(topic);
            return Task.CompletedTask;
        }

        public Task UnsubscribeFromTopicAsync(string topic)
        {
            lock (_topics) _topics.Remove(topic);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A message for a topic arrives: false when the phone is not subscribed to it. It is
        /// handed to the app and shown as a notification that opens the foreground activity.
        /// </summary>
        public static bool OnMessageReceived(string topic, FCMNotification notification)
        {
            lock (Instance._topics)
                if (!Instance._topics.Contains(topic)) return false;
            Instance.NotificationReceived?.Invoke(Instance, new FCMNotificationReceivedEventArgs(notification));

            var context = Android.App.Application.Context;
            var intent = new Intent(context, Android.Runtime.Phone.ForegroundActivity?.GetType() ?? typeof(Activity))
                .PutExtra(TitleExtra, notification.Title).PutExtra(BodyExtra, notification.Body);
            new NotificationManager().Notify(Interlocked.Increment(ref _notificationId), new Notification
            {
                Title = notification.Title, Text = notification.Body, AutoCancel = true,
                ContentIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.Immutable)
            });
            return true;
        }

        /// <summary>Called by the activity with the intent that opened it; raises NotificationTapped for push notifications.</summary>
        public static void OnNewIntent(Intent? intent)
        {
            if (intent?.GetStringExtra(TitleExtra) is not { } title) return;
            Instance.NotificationTapped?.Invoke(Instance, new FCMNotificationTappedEventArgs(new FCMNotification(title, intent.GetStringExtra(BodyExtra))));
        }
    }
}

namespace Plugin.Firebase.CloudMessaging.EventArgs
{
    public class FCMNotificationReceivedEventArgs : System.EventArgs
    {
        public FCMNotificationReceivedEventArgs(FCMNotification notification) => Notification = notification;
        public FCMNotification Notification { get; }
    }

    public class FCMNotificationTappedEventArgs : System.EventArgs
    {
        public FCMNotificationTappedEventArgs(FCMNotification notification) => Notification = notification;
        public FCMNotification Notification { get; }
    }
}
