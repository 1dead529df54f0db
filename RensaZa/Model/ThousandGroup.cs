/*
 * Wraps a JSON "response" payload, and describes a distance group with its trip count, display
 * texts and colors taken from a three-entry palette.
 */
using RensaZa.Utils;
using Microsoft.Maui.Graphics;

namespace RensaZa.Model;

public class HttpResponse<T> where T : class
{
    [Newtonsoft.Json.JsonProperty("response")]
    public T Response;
}

public class ThousandGroup
{
    public ThousandGroup(int? id, int distance, int trips)
    {
        Id = id;
        Distance = distance;
        Trips = trips;
    }

    public int? Id { get; }
    public int Distance { get; }
    public int Trips { get; }

    /// <summary>
    /// A negative Id shows "Gesamt", and a null Id shows "Teil 0".
    /// </summary>
    public string DisplayName => Id < 0 ? "Gesamt" : $"Teil {Id ?? 0}";
    /// <summary>
    /// One trip gives " Fahrt", any other count " Fahrten".
    /// </summary>
    public string TripPlural => " Fahrt" + (Trips == 1 ? "" : "en");
    public string Unit => " km";

    public ThousandGroupColor ThousandGroupColor =>
        Id > 0 ? GetGroupColor(Id.Value) : null;

    /// <summary>
    /// The id is lowered by one before Tools.Mod with the palette length picks the entry, so id 1
    /// addresses index 0.
    /// </summary>
    public static ThousandGroupColor GetGroupColor(int id) =>
        GroupColors[Tools.Mod(id - 1, GroupColors.Length)];

    private static readonly ThousandGroupColor[] GroupColors = new ThousandGroupColor[]
    {
        new(Color.FromArgb("#B84FA1"),
            Color.FromArgb("#FFE3F9")),
        new(Color.FromArgb("#B39502"),
            Color.FromArgb("#FFFFD1")),
        new(Color.FromArgb("#52C452"),
            Color.FromArgb("#D2FFD2")),
    };
}

public class ThousandGroupColor
{
    public ThousandGroupColor(Color foreground, Color background)
    {
        Foreground = foreground;
        Background = background;
    }

    public Color Foreground { get; }
    public Color Background { get; }
}
