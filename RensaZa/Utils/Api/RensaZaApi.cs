using System.Net;
using Newtonsoft.Json;
using RensaZa.Model;
using RensaZa.Utils.Tracking;

namespace RensaZa.Utils.Api;

/// <summary>
/// Calls of the driving-school portal. Each returns null (or the fallback named) when the portal
/// cannot be reached or answers with an error; the cause is logged.
/// </summary>
public static class RensaZaApi
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The learner's details for a ticket, or null.</summary>
    public static async Task<TanDetails?> GetTanDetails(string ticket, bool stage)
    {
        try
        {
            var json = await Client.GetStringAsync(RensaZaEndpoints.TanDetails(ticket, stage));
            var response = JsonConvert.DeserializeObject<TanDetailsResponse>(json);
            return response?.Data?.TanDetails?.FirstOrDefault();
        }
        catch (Exception e)
        {
            LogUtils.Log($"Couldn't get the details of ticket {ticket}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The school's licence file as JSON when it changed since the current one, otherwise null.
    /// </summary>
    public static async Task<string?> RefreshLicence(string licenceIdPadded, LicenceDetails? current)
    {
        try
        {
            using var response = await Client.GetAsync(RensaZaEndpoints.Licence(licenceIdPadded, current?.AendDatum));
            if (response.StatusCode == HttpStatusCode.NotModified)
                return null;
            if (!response.IsSuccessStatusCode)
            {
                LogUtils.Log($"Licence {licenceIdPadded} refused: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                return null;
            }

            var body = JsonConvert.DeserializeObject<HttpResponse<LicenceDetails>>(await response.Content.ReadAsStringAsync());
            return body?.Response?.ToString();
        }
        catch (Exception e)
        {
            LogUtils.Log($"Couldn't refresh licence {licenceIdPadded}: {e.Message}");
            return null;
        }
    }

    /// <summary>The name of the place nearest to the point; the current place when the lookup fails.</summary>
    public static async Task<string?> FetchNearestPlace(GeoPoint point, string? currentPlace)
    {
        try
        {
            var body = JsonConvert.DeserializeObject<HttpResponse<string>>(await Client.GetStringAsync(RensaZaEndpoints.NearestPlace(point)));
            return body?.Response ?? currentPlace;
        }
        catch (Exception e)
        {
            LogUtils.Log($"Couldn't look up the place at {point.Latitude}, {point.Longitude}: {e.Message}");
            return currentPlace;
        }
    }

    /// <summary>The nearest place of each point, in order; points without a place are left out.</summary>
    public static async Task<IEnumerable<string>> FetchNearestPlaces(GeoPoint[] points)
    {
        var places = await Task.WhenAll(points.Select(p => FetchNearestPlace(p, null)));
        return places.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!);
    }
}
