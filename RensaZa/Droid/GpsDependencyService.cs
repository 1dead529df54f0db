/*
 * Checks through Android's LocationManager whether GPS is on, and opens the system location
 * settings.
 */
using Android.Content;
using Android.Locations;
using RensaZa.Utils.DependencyService;

namespace RensaZa.Droid
{
    public class GpsDependencyService : IGpsDependencyService
    {
        /// <summary>
        /// This returns false when no location manager is returned.
        /// </summary>
        public bool IsGpsTurnedOn() =>
            (Android.App.Application.Context.GetSystemService(Context.LocationService) as LocationManager)?.IsProviderEnabled(LocationManager.GpsProvider) == true;

        public void OpenSettings() =>
            Android.App.Application.Context.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings).AddFlags(ActivityFlags.NewTask));
    }
}
