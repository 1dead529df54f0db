// Stand-in for the school's servers: the SQLite store behind the relay and the web services.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RensaZa.Backend;

/// <summary>
/// One SQLite database for all services. The relay's download tables are views that add the
/// learner (Kunde_ID) and the row checksum: the id as idLength big-endian bytes, then 4 bytes of a
/// hash of the row's values.
/// </summary>
public sealed class Store : IDisposable
{
    private const string DriveColumns = "Datum, Tageszeit, KmVon, KmBis, Kennzeichen, Fahrstrecke, Strassenzustand_ID, Witterung_ID, UnterschriftBegleiter, UnterschriftBewerber, Track, Created";
    private const string PersonalisationColumns = "Ueberschrift, Öffnungszeiten, EMail, SMS, Facebook, Anruf, Homepage, Instagram, FSStandortAdrOderGPS, HintergrundbildMobile";

    private static readonly string Schema = $"""
        create table Ticket (Ticket text primary key collate nocase, Password text, Kunde_ID integer, Datentraeger_ID integer,
            Mandant text, Stage integer, Stufe integer, Title text, Firstname text, Lastname text, BirthDate text,
            Address text, Zip text, City text, EMail text, Rfid text, LoginToken text, Lizenz text);
        create table Personalisierung (_ID integer primary key, Mandant text, {PersonalisationColumns});
        create table Uebungsplatz (_ID integer primary key, Mandant text, Bez text, UebungsplatzAdrOderGPS text,
            ZutrittVorhanden integer, Seriennummer text, Schluessel text);
        create table UebungsplatzZutritt (Uebungsplatz_ID integer, Ticket text collate nocase);
        create table cutFahrtenprotokoll (_id integer primary key, {DriveColumns}, TAN text, InaktivAb text);
        create table Fahrt (_ID integer primary key, Kunde_ID integer, {DriveColumns}, TausenderGruppe integer, InaktivAb text);
        create table Ort (Name text, Lat real, Lon real);
        create table Nachricht (Ticket text collate nocase, Text text);
        create table Vote (Received text, Body text);
        create table Feedback (Received text, Body text);
        create table Upload (Received text, Body text);
        create table RelayConnection (Received text, Host text);
        create view ctFahrtenprotokoll as select _ID, Kunde_ID, {DriveColumns}, TausenderGruppe, InaktivAb,
            rowsum(8, _ID, {DriveColumns}, TausenderGruppe, InaktivAb) as Checksum from Fahrt;
        create view ctRensaZaPersonalisierung as select p._ID, t.Kunde_ID, {Qualified(PersonalisationColumns, "p")},
            rowsum(4, p._ID, {Qualified(PersonalisationColumns, "p")}) as Checksum
            from Personalisierung p join Ticket t on t.Mandant = p.Mandant;
        create view ctUebungsplatz as select u._ID, t.Kunde_ID, u.Bez, u.UebungsplatzAdrOderGPS, u.ZutrittVorhanden,
            rowsum(4, u._ID, u.Bez, u.UebungsplatzAdrOderGPS, u.ZutrittVorhanden) as Checksum
            from Uebungsplatz u join Ticket t on t.Mandant = u.Mandant
        """;

    private readonly SqliteConnection _db;

    private static string Qualified(string columns, string alias) => string.Join(", ", columns.Split(", ").Select(c => alias + "." + c));

    public Store(string file, string seedFile)
    {
        var fresh = !File.Exists(file);
        _db = new SqliteConnection($"Data Source={file}");
        _db.Open();
        _db.CreateFunction("rowsum", (object?[] values) => RowSum(values), isDeterministic: true);
        Execute("pragma journal_mode = wal");
        if (fresh)
        {
            foreach (var statement in Schema.Split(';'))
                Execute(statement);
            Seed(JsonDocument.Parse(File.ReadAllText(seedFile)).RootElement);
        }
    }

    /// <summary>Runs work on the database; one caller at a time.</summary>
    public T Use<T>(Func<SqliteConnection, T> work)
    {
        lock (_db) return work(_db);
    }

    public int Execute(string sql, params object?[] parameters) => Use(db =>
    {
        using var command = Command(db, sql, parameters);
        return command.ExecuteNonQuery();
    });

    public object? Scalar(string sql, params object?[] parameters) => Use(db =>
    {
        using var command = Command(db, sql, parameters);
        return command.ExecuteScalar();
    });

    /// <summary>Rows as dictionaries by column name.</summary>
    public List<Dictionary<string, object?>> Query(string sql, params object?[] parameters) => Use(db =>
    {
        using var command = Command(db, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i), StringComparer.OrdinalIgnoreCase));
        return rows;
    });

    /// <summary>A command with its values bound as @p0, @p1, …</summary>
    public static SqliteCommand Command(SqliteConnection db, string sql, params object?[] parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters.Length; i++)
            command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
        return command;
    }

    private static byte[] RowSum(object?[] values)
    {
        var idLength = Convert.ToInt32(values[0]);
        var id = BitConverter.GetBytes(Convert.ToInt64(values[1]));
        if (BitConverter.IsLittleEndian) Array.Reverse(id);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var value in values.Skip(2))
            hash.AppendData(value is byte[] bytes ? bytes : Encoding.UTF8.GetBytes($"{value?.GetType().Name}:{value}|"));
        return id[^idLength..].Concat(hash.GetHashAndReset()[..4]).ToArray();
    }

    private void Seed(JsonElement seed)
    {
        string S(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : "";
        var school = seed.GetProperty("school");
        var mandant = S(school, "mandant");
        foreach (var t in seed.GetProperty("tickets").EnumerateArray())
            Execute("insert into Ticket values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17)",
                S(t, "ticket"), S(t, "password"), t.GetProperty("kundeId").GetInt32(), t.GetProperty("datentraegerId").GetInt32(), mandant,
                t.GetProperty("stage").GetBoolean(), t.GetProperty("stufe").GetInt32(), S(t, "title"), S(t, "firstname"), S(t, "lastname"),
                S(t, "birthDate"), S(t, "address"), S(t, "zip"), S(t, "city"), S(t, "email"), S(t, "rfid"), S(t, "loginToken"), S(school, "licence"));
        var p = school.GetProperty("personalisation");
        Execute($"insert into Personalisierung values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,null)",
            p.GetProperty("id").GetInt32(), mandant, S(p, "headline"), S(p, "businessHours"), S(p, "email"), S(p, "sms"),
            S(p, "facebook"), S(p, "phone"), S(p, "homepage"), S(p, "instagram"), S(p, "address"));
        foreach (var g in seed.GetProperty("trainingGrounds").EnumerateArray())
        {
            var hasGate = g.TryGetProperty("gateSerial", out _);
            Execute("insert into Uebungsplatz values (@p0,@p1,@p2,@p3,@p4,@p5,@p6)", g.GetProperty("id").GetInt32(), mandant,
                S(g, "name"), S(g, "address"), hasGate ? 1 : 0, hasGate ? S(g, "gateSerial") : null, hasGate ? S(g, "gateKeycode") : null);
            if (g.TryGetProperty("access", out var access))
                foreach (var ticket in access.EnumerateArray())
                    Execute("insert into UebungsplatzZutritt values (@p0,@p1)", g.GetProperty("id").GetInt32(), ticket.GetString());
        }
        foreach (var place in seed.GetProperty("places").EnumerateArray())
            Execute("insert into Ort values (@p0,@p1,@p2)", S(place, "name"), place.GetProperty("lat").GetDouble(), place.GetProperty("lon").GetDouble());
        foreach (var message in seed.GetProperty("messages").EnumerateArray())
            Execute("insert into Nachricht values (@p0,@p1)", S(message, "ticket"), S(message, "text"));
    }

    public void Dispose() => _db.Dispose();
}
