using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.CloudMessaging.EventArgs;
using RensaZa.Utils.DependencyService;

namespace RensaZa.Utils;

/// <summary>
/// Toasts, local notifications and the push messages of Firebase Cloud Messaging.
/// </summary>
public class NotificationManager
{
    public static NotificationManager Inst { get; } = new();

    public event EventHandler<FCMNotificationTappedEventArgs>? MessageTapped;
    public event EventHandler<FCMNotificationReceivedEventArgs>? MessageReceived;

    /// <summary>Shows a toast on the UI thread.</summary>
    public static Task ShowToast(string text) =>
        Application.Current?.Dispatcher.DispatchAsync(() => Toast.Make(text, ToastDuration.Long).Show()) ?? Task.CompletedTask;

    /// <summary>Connects to Firebase and forwards its received and tapped push messages.</summary>
    public async Task InitializeFirebase()
    {
        try
        {
            var messaging = CrossFirebaseCloudMessaging.Current;
            await messaging.CheckIfValidAsync();
            messaging.NotificationReceived += (sender, e) => MessageReceived?.Invoke(sender, e);
            messaging.NotificationTapped += (sender, e) => MessageTapped?.Invoke(sender, e);
        }
        catch (Exception e)
        {
            LogUtils.Log($"Firebase could not be initialised: {e}");
        }
    }

    public void CreateNotification(string title, string body, TimeSpan timeout) =>
        Microsoft.Maui.Controls.DependencyService.Get<INotificationHelper>().CreateNotification(title, body, timeout, null);
}
