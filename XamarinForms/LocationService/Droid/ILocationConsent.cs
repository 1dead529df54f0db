namespace XamarinForms.LocationService.Droid
{
    public interface ILocationConsent
    {
        System.Threading.Tasks.Task GetLocationConsent();
    }
}
