/*
 * Builds the portal addresses. Most addresses use the stage flag from CtPreferences; the sign-in
 * and ticket lookup take it from the credential or the caller. Query values are escaped by Query,
 * so tickets and passwords with reserved characters survive.
 */
using System.Globalization;
using RensaZa.Model;
using RensaZa.Utils.Tracking;

namespace RensaZa.Utils.Api;

/// <summary>
/// Addresses of the driving-school portal; stage tickets use the stage portal.
/// </summary>
public static class RensaZaEndpoints
{
    private const string StablePortal = "https://www.portal.example";
    private const string StagePortal = "https://stage.portal.example";

    private static string Portal(bool stage) => stage ? StagePortal : StablePortal;

    /// <summary>
    /// This reads the saved preference on every call, so a change to Stage affects the next address
    /// built.
    /// </summary>
    private static string Portal() => Portal(CtPreferences.Instance.Stage);

    /// <summary>The portal's sign-in address, which signs the web view in and opens the start page.</summary>
    public static string HomepageWithLogin(Credential? credential) => credential is null
        ? Portal(false) + "/"
        : $"{Portal(credential.Stage)}/login?" + new Query { ("username", credential.Ticket), ("password", credential.Password) };

    public static string MessagesPage => Portal() + "/messages";

    public static string TrainingPage => Portal() + "/training";

    /// <summary>
    /// Stage is a parameter here rather than read from the preference.
    /// </summary>
    public static string TanDetails(string ticket, bool stage) => $"{Portal(stage)}/api/tandetails?" + new Query { ("ticket", ticket) };

    /// <summary>
    /// Without a date there is no query; with one, "s" gives the sortable form yyyy-MM-ddTHH:mm:ss
    /// in invariant culture.
    /// </summary>
    public static string Licence(string licenceIdPadded, DateTime? changedSince) =>
        $"{Portal()}/api/licence/{Uri.EscapeDataString(licenceIdPadded)}" +
        (changedSince is { } since ? "?" + new Query { ("since", since.ToString("s", CultureInfo.InvariantCulture)) } : "");

    /// <summary>
    /// Invariant culture keeps a decimal point, so 48.2 stays "48.2" instead of the German "48,2".
    /// </summary>
    public static string NearestPlace(GeoPoint point) => $"{Portal()}/api/places/nearest?" + new Query
    {
        ("lat", point.Latitude.ToString(CultureInfo.InvariantCulture)),
        ("lon", point.Longitude.ToString(CultureInfo.InvariantCulture))
    };

    public static string AppDataUpload => Portal() + "/api/appdata";
}
