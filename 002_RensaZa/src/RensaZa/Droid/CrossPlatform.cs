using System.Threading.Tasks;
using Android.Content;
using AndroidX.AppCompat.App;
using RensaZa;
using RensaZa.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace RensaZa.Droid
{
    public class CrossPlatform : ICrossPlatform
    {
        /// <summary>
        /// Must be assigned before ForceRotationUpdate or GetDBPath are called; GetDBPath
        /// dereferences it without a null check.
        /// </summary>
        public static MainActivity This;

        public void ForceRotationUpdate()
        {
            if (This != null)
            {
                var currentorientation = App.CurrentOrientation;
                // Orientation values other than these three leave the current requested
                // orientation unchanged.
                switch (currentorientation) {
                    case ScreenOrientation.Portrait:
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait;
                        break;
                    case ScreenOrientation.Landscape:
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape;
                        break;
                    case ScreenOrientation.SensorAll:
                        This.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
                        break;
                }
            }
            return;
        }

        public void SafeAreaPaddingEffectAnwenden(View layout) 
        {
        }

        public string GetDBPath()
        {
            Context context = This;
            // App-specific external storage needs no storage permission and is deleted on
            // uninstall; the call returns null when that storage is unavailable.
            var path = context.GetExternalFilesDir(null).AbsolutePath;
            return path;
        }
        /// <summary>
        /// The task completes only through one of the three buttons, so a dialog dismissed any
        /// other way leaves it pending.
        /// </summary>
        public Task<string> DisplayAlert3(string title, string message, string firstButton, string secondButton, string cancel)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();
            var Dialog = new AlertDialog.Builder(Platform.CurrentActivity);

            Dialog.SetTitle(title);
            Dialog.SetMessage(message);

            Dialog.SetPositiveButton(firstButton, (senderAlert, args) =>
                    {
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
            alert.Show();

            
            return taskCompletionSource.Task;
        }

        public void SimualteHomeButton()
        {
            Intent startMain = new Intent(Intent.ActionMain);
            startMain.AddCategory(Intent.CategoryHome);
            MainActivity.This.StartActivity(startMain);
        }

        public void openMail()
        {
            Intent startMain = new Intent(Intent.ActionMain);
            startMain.AddCategory(Intent.CategoryAppEmail);
            // NewTask is required because the activity is started from the application context
            // rather than from an activity.
            startMain.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(startMain);
        }

    }
}
