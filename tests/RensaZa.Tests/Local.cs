using Microsoft.Data.Sqlite;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

/// <summary>The signed-in ticket's database on the phone.</summary>
internal static class Local
{
    public static List<Dictionary<string, object?>> Rows(string sql)
    {
        using var command = (SqliteCommand)AuthenticationManager.Inst.Db;
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
        return rows;
    }
}
