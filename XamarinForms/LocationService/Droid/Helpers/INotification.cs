/*
 * Declares a contract for supplying an Android Notification object.
 */
using Android.App;

namespace XamarinForms.LocationService.Droid.Helpers
{
    public interface INotification
    {
        /// <summary>
        /// Each implementation decides how the notification is built.
        /// </summary>
        Notification ReturnNotif();
    }
}
