// Stand-in for the school's relay: takes the app's WebSocket frames and runs each command shape
// the app sends against the store, answering in the same frame format.
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using RensaZa.Database;

namespace RensaZa.Backend;

public class RelayException(string message) : Exception(message);

public partial class Relay(Store store)
{
    private static readonly string[] DownloadTables = ["ctFahrtenprotokoll", "ctRensaZaPersonalisierung", "ctUebungsplatz"];
    private static readonly string[] UploadColumns =
        ["_id", "datum", "tageszeit", "kmvon", "kmbis", "kennzeichen", "fahrstrecke", "strassenzustand_id", "witterung_id",
         "unterschriftbegleiter", "unterschriftbewerber", "track", "created", "tan", "inaktivab"];

    private readonly ConcurrentDictionary<string, (string Ticket, int KundeId)> _sessions = new();

    public async Task Serve(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        store.Execute("insert into RelayConnection values (@p0, @p1)", DateTime.Now.ToString("s"), context.Request.Host.Host);
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (WebSocketConnectorDTO.FromBytes(message.ToArray()) is not { } request) continue;
            await socket.SendAsync(Handle(request).ToBytes, WebSocketMessageType.Binary, true, context.RequestAborted);
        }
    }

    public WebSocketConnectorDTO Handle(WebSocketConnectorDTO request)
    {
        var reply = new WebSocketConnectorDTO { typ = request.typ, ServerGUID = request.ServerGUID, Device_ID = request.Device_ID, InitialDatabase = request.InitialDatabase };
        reply.Response_ID = request.Response_ID;
        try
        {
            reply.DT = request.typ == CommandTyp.RensaZaGetServerGUID
                ? LogIn(request.CommandString)
                : Execute(_sessions.TryGetValue(request.ServerGUID, out var session) ? session : throw new RelayException("Ungültige ServerGUID"), request.CommandString);
            reply.CommandString = "";
        }
        catch (RelayException e)
        {
            reply.CommandString = e.Message;
        }
        return reply;
    }

    /// <summary>The command is "TICKET$password" reversed, the ticket without dashes.</summary>
    private DataTable LogIn(string command)
    {
        var text = new string(command.Reverse().ToArray());
        var split = text.IndexOf('$');
        var table = new DataTable();
        table.Columns.Add("ServerGUID", typeof(string));
        table.Columns.Add("Mandant", typeof(string));
        table.Columns.Add("Datentraeger_ID", typeof(int));
        table.Columns.Add("Kunde_ID", typeof(int));
        if (split < 0) return table;
        var row = store.Query("select * from Ticket where replace(Ticket, '-', '') = @p0 collate nocase and Password = @p1",
            text[..split], text[(split + 1)..]).SingleOrDefault();
        if (row is null) return table;
        var guid = Guid.NewGuid().ToString();
        _sessions[guid] = ((string)row["Ticket"]!, Convert.ToInt32(row["Kunde_ID"]));
        table.Rows.Add(guid, row["Mandant"], Convert.ToInt32(row["Datentraeger_ID"]), Convert.ToInt32(row["Kunde_ID"]));
        return table;
    }

    private DataTable Execute((string Ticket, int KundeId) session, string command)
    {
        if (InsertCommand().Match(command) is { Success: true } insert)
            return InsertCut(session, insert.Groups[1].Value, insert.Groups[2].Value);
        if (ProcessCommand().Match(command) is { Success: true } process)
            return Process(session, Unquote(process.Groups[1].Value));
        if (ConcatenateCommand().Match(command) is { Success: true } concatenate)
            return Checksums(Table(concatenate.Groups[1].Value), Kunde(session, concatenate.Groups[2].Value));
        if (DownloadCommand().Match(command) is { Success: true } download)
            return Download(download.Groups[3].Value, Table(download.Groups[4].Value), int.Parse(download.Groups[5].Value),
                Convert.FromHexString(download.Groups[2].Value), Kunde(session, download.Groups[6].Value));
        if (GateCommand().Match(command) is { Success: true } gate)
            return GateAccess(long.Parse(gate.Groups[1].Value), Unquote(gate.Groups[2].Value));
        throw new RelayException("Befehl wird nicht unterstützt");
    }

    private static string Table(string name) =>
        DownloadTables.FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new RelayException($"Ungültiger Objektname '{name}'");

    private static int Kunde((string Ticket, int KundeId) session, string kunde) =>
        int.Parse(kunde) == session.KundeId ? session.KundeId : throw new RelayException("Kein Zugriff auf diese Daten");

    private static string Unquote(string text) => text.Replace("''", "'");

    /// <summary>A row of the upload queue; the literals become parameters.</summary>
    private DataTable InsertCut((string Ticket, int KundeId) session, string columnList, string valueList)
    {
        var columns = columnList.Split(',').Select(c => c.Trim().Trim('[', ']').ToLowerInvariant()).ToList();
        var values = Literals(valueList);
        if (columns.Count != values.Count || columns.Any(c => !UploadColumns.Contains(c)))
            throw new RelayException("Spalten und Werte passen nicht zusammen");
        var tan = values[columns.IndexOf("tan")] as string;
        if (!string.Equals(tan, session.Ticket, StringComparison.OrdinalIgnoreCase))
            throw new RelayException("Fahrt gehört nicht zu diesem Ticket");
        store.Execute($"insert or replace into cutFahrtenprotokoll ({string.Join(",", columns)}) values ({string.Join(",", columns.Select((_, i) => "@p" + i))})", values.ToArray());
        return new DataTable();
    }

    private static List<object?> Literals(string text)
    {
        var values = new List<object?>();
        foreach (Match m in LiteralPattern().Matches(text))
            values.Add(m.Groups["s"].Success ? m.Groups["s"].Value.Replace("''", "'")
                : m.Groups["x"].Success ? Convert.FromHexString(m.Groups["x"].Value)
                : m.Groups["n"].Success ? (m.Groups["n"].Value.Contains('.') ? (object)double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : long.Parse(m.Groups["n"].Value))
                : null);
        return values;
    }

    /// <summary>
    /// Moves the ticket's uploaded drives into its log: new drives join the ticket's current
    /// 1000-km stage, deleted ones stay with their InaktivAb so the app stops sending them.
    /// </summary>
    private DataTable Process((string Ticket, int KundeId) session, string ticket)
    {
        if (!ticket.Equals(session.Ticket, StringComparison.OrdinalIgnoreCase))
            throw new RelayException("Kein Zugriff auf dieses Ticket");
        store.Use(db =>
        {
            using var transaction = db.BeginTransaction();
            using (var merge = Store.Command(db, """
                insert or replace into Fahrt (_ID, Kunde_ID, Datum, Tageszeit, KmVon, KmBis, Kennzeichen, Fahrstrecke, Strassenzustand_ID,
                    Witterung_ID, UnterschriftBegleiter, UnterschriftBewerber, Track, Created, TausenderGruppe, InaktivAb)
                select c._id, @p0, c.Datum, c.Tageszeit, c.KmVon, c.KmBis, c.Kennzeichen, c.Fahrstrecke, c.Strassenzustand_ID,
                    c.Witterung_ID, c.UnterschriftBegleiter, c.UnterschriftBewerber, c.Track, c.Created,
                    coalesce((select f.TausenderGruppe from Fahrt f where f._ID = c._id), (select Stufe from Ticket where Ticket = @p1)), c.InaktivAb
                from cutFahrtenprotokoll c where c.TAN = @p1 collate nocase
                """, session.KundeId, session.Ticket))
                merge.ExecuteNonQuery();
            using (var clear = Store.Command(db, "delete from cutFahrtenprotokoll where TAN = @p0 collate nocase", session.Ticket))
                clear.ExecuteNonQuery();
            transaction.Commit();
            return 0;
        });
        return new DataTable();
    }

    /// <summary>All checksums of the learner's rows in one value, or NULL without rows.</summary>
    private DataTable Checksums(string table, int kunde)
    {
        var blocks = store.Query($"select Checksum from {table} where Kunde_ID = @p0 order by _ID", kunde).Select(r => (byte[])r["Checksum"]!).ToList();
        var result = new DataTable();
        result.Columns.Add("Checksum", typeof(byte[]));
        result.Rows.Add(blocks.Count == 0 ? DBNull.Value : blocks.SelectMany(b => b).ToArray());
        return result;
    }

    /// <summary>The learner's rows whose ids the app does not have, with the columns it asked for.</summary>
    private DataTable Download(string columnList, string table, int idLength, byte[] ids, int kunde)
    {
        var known = ids.Chunk(idLength).Select(b => b.Aggregate(0L, (id, x) => (id << 8) | x)).ToHashSet();
        var available = store.Query($"select name from pragma_table_info('{table}')").Select(r => (string)r["name"]!).ToList();
        var columns = columnList.Split(',').Select(c => c.Trim().Trim('[', ']'))
            .Select(c => available.FirstOrDefault(a => a.Equals(c, StringComparison.OrdinalIgnoreCase)) ?? throw new RelayException($"Ungültiger Spaltenname '{c}'"))
            .ToList();
        var rows = store.Query($"select {string.Join(",", columns.Select(c => $"\"{c}\""))}, _ID as __id from {table} where Kunde_ID = @p0", kunde)
            .Where(r => !known.Contains(Convert.ToInt64(r["__id"]))).ToList();

        var result = new DataTable();
        foreach (var column in columns)
            result.Columns.Add(column, rows.Select(r => r[column]?.GetType()).FirstOrDefault(t => t != null) ?? typeof(string));
        foreach (var row in rows)
            result.Rows.Add(columns.Select(c => row[c] ?? DBNull.Value).ToArray());
        return result;
    }

    /// <summary>Serial number and key code of the gate, or one column with the reason it stays shut.</summary>
    private DataTable GateAccess(long groundId, string ticket)
    {
        var result = new DataTable();
        var gate = store.Query("""
            select u.Seriennummer, u.Schluessel, exists(select 1 from UebungsplatzZutritt z where z.Uebungsplatz_ID = u._ID and z.Ticket = @p1) as Zutritt
            from Uebungsplatz u join Ticket t on t.Mandant = u.Mandant and t.Ticket = @p1 where u._ID = @p0 and u.ZutrittVorhanden = 1
            """, groundId, ticket).SingleOrDefault();
        if (gate is null || Convert.ToInt64(gate["Zutritt"]) == 0)
        {
            result.Columns.Add("Meldung", typeof(string));
            result.Rows.Add(gate is null ? "Dieser Übungsplatz hat keine Schranke." : "Ihr Ticket hat keinen Zutritt zu diesem Übungsplatz. Bitte wenden Sie sich an Ihre Fahrschule.");
            return result;
        }
        result.Columns.Add("Seriennummer", typeof(string));
        result.Columns.Add("Schluessel", typeof(string));
        result.Rows.Add(gate["Seriennummer"], gate["Schluessel"]);
        return result;
    }

    [GeneratedRegex(@"^\s*insert\s+cutFahrtenprotokoll\s*\(([^)]*)\)\s*values\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex InsertCommand();

    [GeneratedRegex(@"\G\s*,?\s*(?:'(?<s>(?:[^']|'')*)'|0x(?<x>[0-9a-fA-F]*)|(?<n>-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)|(?<null>null))")]
    private static partial Regex LiteralPattern();

    [GeneratedRegex(@"^\s*(?:cutTablesVerarbeiten|utTablesVerarbeitenRensaZa)\s+'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ProcessCommand();

    [GeneratedRegex(@"^\s*select\s+dbo\.ConcatenateVarbinary\(Checksum\)\s+from\s+(\w+)\s+where\s+Kunde_ID\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConcatenateCommand();

    [GeneratedRegex(@"^\s*declare\s+@IDs\s+varbinary\(max\)\s*(set\s+@IDs\s*=\s*0x([0-9a-fA-F]*)\s*)?select\s+(.+?)\s+from\s+(\w+)\s+left\s+join\s+VarbinaryToIDList\((\d+),\s*@IDs\)\s+IDs\s+on\s+\w+\._ID\s*=\s*ID\s+where\s+Kunde_ID\s*=\s*(\d+)\s+and\s+ID\s+is\s+null\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex DownloadCommand();

    [GeneratedRegex(@"^\s*exec\s+GetUebungsplatzZutritt\s+(\d+)\s*,\s*'((?:[^']|'')*)'\s*,\s*\w+\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex GateCommand();
}
