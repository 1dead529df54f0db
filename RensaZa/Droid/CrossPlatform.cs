/*
 * Android implementation of the cross-platform services. Dialogs and screen orientation act on the
 * activity held in the static This field, while the mail app, storage paths and install referrer
 * use the application context. ConnectToInstallReferrerClient opens a connection whose listener
 * reads the referrer once setup finishes, tries to sign in with it when it is an absolute link,
 * and then ends the connection. Permission requests go through the MAUI dispatcher or the
 * permissions plugin.
 */
using System.Threading.Tasks;
using Android.Content;
using Android.Bluetooth;
using AndroidX.AppCompat.App;
using Com.Android.Installreferrer.Api;
using Plugin.Permissions;
using RensaZa.Utils.Api;
using XamarinForms.LocationService.Droid;
using RensaZa;
using RensaZa.Droid;
using RensaZa.Utils;
using RensaZa.Utils.DependencyService;


namespace RensaZa.Droid
{
    public class CrossPlatform : ICrossPlatform
    {
        /// <summary>
        /// Must be assigned before ForceRotationUpdate is called.
        /// </summary>
        public static MainActivity This;

        /// <summary>
        /// Maps the app's orientation setting to sensor-based Android values, so the device can
        /// still turn between the two portrait or the two landscape directions.
        /// </summary>
        public void ForceRotationUpdate()
        {
            // With This unset the call does nothing.
            if (This != null)
            {
                var currentorientation = ((App)Application.Current!).CurrentOrientation;
                // Orientation values other than these three leave the current requested
                // orientation unchanged.
                switch (currentorientation) {
                    case ScreenOrientation.Portrait:
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait;
                        break;
                    case ScreenOrientation.Landscape:
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape;
                        break;
                    case ScreenOrientation.All:
                        // Unspecified hands rotation back to the system's default behaviour.
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Does nothing on Android, whatever apply is.
        /// </summary>
        public void ApplySafeAreaPaddingEffect(View layout, bool apply)
        {
        }

        public string GetFilesPath()
        {
            Context context = Android.App.Application.Context;
            // App-specific external storage needs no storage permission and is deleted on
            // uninstall; the call returns null when that storage is unavailable, and then the
            // internal files folder is used.
            return (context.GetExternalFilesDir(null) ?? context.FilesDir)!.AbsolutePath;
        }
        /// <summary>
        /// The task completes with the pressed button's text; a dialog dismissed with the back key
        /// or a touch outside it counts as cancel.
        /// </summary>
        public Task<string> ShowAlert3(string title, string message, string firstButton, string secondButton, string cancel)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();
            // The builder uses the activity in This as its context.
            var Dialog = new AlertDialog.Builder(This);

            Dialog.SetTitle(title);
            Dialog.SetMessage(message);

            Dialog.SetPositiveButton(firstButton, (senderAlert, args) =>
                    {
                        // Pressing any of the three buttons completes the task with that button's
                        // own text.
                        taskCompletionSource.SetResult(firstButton);
                    });
            Dialog.SetNegativeButton(secondButton, (senderAlert, args) =>
            {
                    taskCompletionSource.SetResult(secondButton);
                });
                Dialog.SetNeutralButton(cancel, (senderAlery, args) =>
                {
                        taskCompletionSource.SetResult(cancel);
                });

            var alert = Dialog.Create();
            // TrySetResult is used here because a cancel after a result was already set must not
            // throw.
            alert.CancelEvent += (_, _) => taskCompletionSource.TrySetResult(cancel);
            alert.Show();

            
            return taskCompletionSource.Task;
        }

        public void ExitApplication()
        {
            // Brings the home screen to the front rather than ending the process; the app is left
            // running in the background.
            Intent startMain = new Intent(Intent.ActionMain);
            startMain.AddCategory(Intent.CategoryHome);
            MainActivity.This.StartActivity(startMain);
        }

        public void openMail()
        {
            // Opens the main screen of the device's email app; no message is composed.
            Intent startMain = new Intent(Intent.ActionMain);
            startMain.AddCategory(Intent.CategoryAppEmail);
            // NewTask is required because the activity is started from the application context
            // rather than from an activity.
            startMain.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(startMain);
        }

        public void ConnectToInstallReferrerClient()
        {
            var client = InstallReferrerClient.NewBuilder(Android.App.Application.Context).Build();
            // The listener keeps the client so it can read the referrer and end the connection
            // once setup finishes.
            client.StartConnection(new InstallReferrerListener(client));
        }

        /// <summary>
        /// Returns false both when the device has no Bluetooth adapter and when it is switched off.
        /// </summary>
        public bool IsBluetoothEnabled() => BluetoothAdapter.DefaultAdapter?.IsEnabled == true;

        /// <summary>
        /// The request runs on the UI thread; only Granted yields true, so denied or restricted
        /// status gives false.
        /// </summary>
        public async Task<bool> RequestBluetoothPermissions() =>
            await Application.Current!.Dispatcher.DispatchAsync(() => Permissions.RequestAsync<Permissions.Bluetooth>()) == PermissionStatus.Granted;

        public Task RequestLocationPermissions() => new LocationConsent().GetLocationConsent();

        public void OpenAppSettings() => CrossPermissions.Current.OpenAppSettings();

        /// <summary>
        /// Signs in with the link the store's install referrer carries, if it is one.
        /// </summary>
        private class InstallReferrerListener : Java.Lang.Object, IInstallReferrerStateListener
        {
            private readonly InstallReferrerClient _client;

            public InstallReferrerListener(InstallReferrerClient client) => _client = client;

            /// <summary>
            /// Being async void, nothing can reach a caller, so every failure is caught and logged
            /// here.
            /// </summary>
            public async void OnInstallReferrerSetupFinished(int responseCode)
            {
                try
                {
                    // Any response code other than Ok leaves the referrer null; it then becomes an
                    // empty string, fails TryCreate, and no sign-in is tried.
                    var referrer = responseCode == InstallReferrerClient.InstallReferrerResponse.Ok ? _client.InstallReferrer.InstallReferrer : null;
                    if (System.Uri.TryCreate(System.Uri.UnescapeDataString(referrer ?? ""), UriKind.Absolute, out var link))
                        await AuthenticationManager.Inst.TryLogInByUri(link);
                }
                catch (Exception e)
                {
                    LogUtils.Log($"Couldn't sign in with the install referrer: {e}");
                }
                finally
                {
                    // Runs after a sign-in, a failure, or when there is no link, so the connection
                    // is always released.
                    _client.EndConnection();
                }
            }

            /// <summary>
            /// A disconnect is only logged; no reconnection is attempted.
            /// </summary>
            public void OnInstallReferrerServiceDisconnected() => LogUtils.Log("Install referrer service disconnected");
        }

    }
}
