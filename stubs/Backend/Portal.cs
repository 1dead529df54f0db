// Stand-in for the school's portal and the vote and feedback services: learner details, the
// licence (always refused), place names, the web pages the app shows, and what the app posts.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RensaZa.Backend;

public class Portal(Store store)
{
    private const string SessionCookie = "portal_session";
    private static readonly string[] PortalHosts = ["portal.example", "www.portal.example", "app.portal.example", "app2.portal.example", "stage.portal.example"];
    private readonly ConcurrentDictionary<string, string> _sessions = new();

    public void Map(WebApplication app)
    {
        var portal = app.MapGroup("").RequireHost(PortalHosts);
        portal.MapGet("/api/tandetails", (string ticket) => TanDetails(ticket));
        portal.MapGet("/api/licence/{id}", (string id) =>
            Results.Json(new { error = $"Für Lizenz {id} ist diese App nicht freigeschaltet." }, statusCode: 403));
        portal.MapGet("/api/places/nearest", (double lat, double lon) => Results.Json(new { response = NearestPlace(lat, lon) }));
        portal.MapPost("/api/appdata", (Func<HttpRequest, Task<IResult>>)(async request => Stored("Upload", await new StreamReader(request.Body).ReadToEndAsync())));
        portal.MapGet("/login", (HttpContext context, string? username, string? password) => LogIn(context, username, password));
        portal.MapGet("/", (HttpContext context) => Html(Home(Ticket(context))));
        portal.MapGet("/messages", (HttpContext context) => Ticket(context) is { } ticket ? Html(Messages(ticket)) : SignInFirst());
        portal.MapGet("/training", (HttpContext context) => Ticket(context) is { } ticket ? Html(Training(ticket)) : SignInFirst());

        app.MapPost("/cvphpservices/prod/cvv_insertvote.php", (Func<HttpRequest, Task<IResult>>)(async request =>
            Stored("Vote", await new StreamReader(request.Body).ReadToEndAsync()))).RequireHost("votes.example");
        app.MapPost("/lifephpservices/prod/ctofb_insert_bewertung.php", (Func<HttpRequest, Task<IResult>>)(async request =>
            Stored("Feedback", await new StreamReader(request.Body).ReadToEndAsync()))).RequireHost("feedback.example");
    }

    private IResult Stored(string table, string body)
    {
        try
        {
            JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return Results.BadRequest("Ungültige Daten");
        }
        store.Execute($"insert into {table} values (@p0, @p1)", DateTime.Now.ToString("s"), body);
        return Results.Text("OK");
    }

    private IResult TanDetails(string ticket)
    {
        var row = store.Query("select * from Ticket where Ticket = @p0", ticket).SingleOrDefault();
        if (row is null)
            return Results.Json(new { success = "false", error = "Ticket unbekannt", data = new { tandetails = Array.Empty<object>() } });
        var details = new JsonObject
        {
            ["address"] = (string?)row["Address"], ["birthDate"] = (string?)row["BirthDate"], ["city"] = (string?)row["City"],
            ["createDate"] = null, ["email"] = (string?)row["EMail"], ["examDate"] = null, ["firstname"] = (string?)row["Firstname"],
            ["lastname"] = (string?)row["Lastname"], ["license"] = (string?)row["Lizenz"], ["LoginToken"] = (string?)row["LoginToken"],
            ["rfid"] = (string?)row["Rfid"], ["title"] = (string?)row["Title"], ["validTo"] = null, ["validToSystem"] = null, ["zip"] = (string?)row["Zip"]
        };
        return Results.Json(new JsonObject { ["success"] = "true", ["error"] = "", ["data"] = new JsonObject { ["tandetails"] = new JsonArray(details) } });
    }

    private string? NearestPlace(double lat, double lon) =>
        store.Query("select Name, Lat, Lon from Ort").MinBy(p => Kilometres(lat, lon, (double)p["Lat"]!, (double)p["Lon"]!))?["Name"] as string;

    private static double Kilometres(double lat1, double lon1, double lat2, double lon2)
    {
        double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 12742 * Math.Asin(Math.Sqrt(a));
    }

    private IResult LogIn(HttpContext context, string? username, string? password)
    {
        var ticket = store.Scalar("select Ticket from Ticket where Ticket = @p0 and Password = @p1", username, password) as string;
        if (ticket is null)
            return Html("<h1>Anmeldung fehlgeschlagen</h1><p>Ticket oder Passwort falsch.</p>", HttpStatusCode.Unauthorized);
        var session = Guid.NewGuid().ToString("N");
        _sessions[session] = ticket;
        context.Response.Cookies.Append(SessionCookie, session, new CookieOptions { Secure = true, HttpOnly = true });
        return Html(Home(ticket));
    }

    private string? Ticket(HttpContext context) =>
        context.Request.Cookies.TryGetValue(SessionCookie, out var session) && _sessions.TryGetValue(session, out var ticket) ? ticket : null;

    private string Home(string? ticket) => ticket is null
        ? "<h1>RensaZa Portal</h1><p>Bitte melden Sie sich mit Ihrem Ticket an.</p>"
        : $"<h1>RensaZa Portal</h1><p>Angemeldet als {Name(ticket)}</p><a href=\"/messages\">Nachrichten</a><a href=\"/training\">Ausbildung</a>";

    private string Messages(string ticket) =>
        $"<h1>Nachrichten</h1>{string.Concat(store.Query("select Text from Nachricht where Ticket = @p0", ticket).Select(m => $"<p>{WebUtility.HtmlEncode((string?)m["Text"])}</p>"))}" +
        "<a href=\"/messages\">Aktualisieren</a><a href=\"/\">Zum Portal</a>";

    private string Training(string ticket)
    {
        var kilometres = store.Scalar("select coalesce(sum(KmBis - KmVon), 0) from Fahrt f join Ticket t on t.Kunde_ID = f.Kunde_ID where t.Ticket = @p0 and f.InaktivAb is null", ticket);
        return $"<h1>Ausbildung</h1><p>{Name(ticket)}: {Convert.ToInt64(kilometres, CultureInfo.InvariantCulture)} km Übungsfahrten</p><a href=\"/training\">Fortschritt</a><a href=\"/\">Zum Portal</a>";
    }

    private string Name(string ticket) => WebUtility.HtmlEncode(store.Scalar("select Firstname || ' ' || Lastname from Ticket where Ticket = @p0", ticket) as string);

    private static IResult SignInFirst() => Html("<h1>Bitte anmelden</h1>", HttpStatusCode.Unauthorized);

    private static IResult Html(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>RensaZa</title></head><body>{body}</body></html>", "text/html; charset=utf-8", null, (int)status);
}
