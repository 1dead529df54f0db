/*
 * Asks the user for permission to use location at all times, including in the background.
 */
using XamarinForms.LocationService.Droid;

namespace XamarinForms.LocationService.Droid
{
  public class LocationConsent : ILocationConsent
    {
      public async System.Threading.Tasks.Task GetLocationConsent()
      {
        await  Permissions.RequestAsync<Permissions.LocationAlways>();
      }
    }
}
