using Microsoft.Data.Sqlite;
using RensaZa.Database;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

/// <summary>The signed-in ticket's database on the phone, read beside the app's own connection.</summary>
internal static class Local
{
    public static List<Dictionary<string, object?>> Rows(string sql) => SqliteFile.Rows(DbTools.DbFile(AuthenticationManager.Inst.RequireCurrent.Ticket), sql);
}

/// <summary>Rows of an SQLite database file, each call through a connection of its own.</summary>
internal static class SqliteFile
{
    public static List<Dictionary<string, object?>> Rows(string file, string sql, params object[] parameters)
    {
        // Not pooled: the app moves a signed-off ticket's file away, and a pooled connection would keep the old one.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters.Length; i++) command.Parameters.AddWithValue("@p" + i, parameters[i]);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
        return rows;
    }
}
