/*
 * Starts the Android host activity. It stores itself for the shared platform code, subscribes to
 * app messages for orientation, full screen and the location service, and records the window
 * insets. It then lets MAUI build the window. It also forwards new intents to Firebase messaging.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Plugin.Firebase.CloudMessaging;
using RensaZa.Utils;
using RensaZa.Utils.Message;
using RensaZa.Utils.Tracking;
using XamarinForms.LocationService.Droid.Services;

namespace RensaZa.Droid
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        public static MainActivity This { get; private set; }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            // This is set first, so that CrossPlatform and other code can reach the activity
            // before any message arrives.
            This = CrossPlatform.This = this;

            // Registered before the window is created, whose first page already sets the orientation.
            var messenger = WeakReferenceMessenger.Default;
            // Each subscription is keyed by a string token from App, so only messages sent with
            // that token reach the handler.
            messenger.Register<ApplyOrientation, string>(this, App.ApplyOrientationMessage, (_, _) => new CrossPlatform().ForceRotationUpdate());
            messenger.Register<ValueChangedMessage<bool>, string>(this, App.ApplyHideStatusBarMessage, (_, message) =>
            {
                if (message.Value) Window.AddFlags(WindowManagerFlags.Fullscreen);
                else Window.ClearFlags(WindowManagerFlags.Fullscreen);
            });
            // Foreground-service start is used so the location service can keep running while the
            // app is in the background.
            messenger.Register<TrackRecorder, string>(this, App.StartLocationServiceMessage,
                (_, _) => StartForegroundService(new Intent(this, typeof(AndroidLocationService))));
            messenger.Register<TrackRecorder, string>(this, App.StopLocationServiceMessage,
                (_, _) => StopService(new Intent(this, typeof(AndroidLocationService))));

            var insets = Window.DecorView.RootWindowInsets;
            // Only the top and bottom insets are kept; the sides stay 0.
            WindowInsetsProvider.Inst.Insets = new Thickness(0, insets.SystemWindowInsetTop, 0, insets.SystemWindowInsetBottom);

            base.OnCreate(savedInstanceState);
        }

        protected override void OnNewIntent(Intent? intent)
        {
            base.OnNewIntent(intent);
            // Because of SingleTop, a notification tap while the activity is running arrives here
            // instead of in a new activity, so Firebase must be handed the intent.
            FirebaseCloudMessagingImplementation.OnNewIntent(intent);
        }
    }
}
