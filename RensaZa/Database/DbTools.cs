/*
 * Works out where database files live, upgrades a database step by step, and adds command helpers
 * that bind '?' placeholders by position. UpdateDb reads the database's user_version and runs the
 * resource scripts numbered after it, one by one. Each script runs in its own transaction, which
 * also stores the new version. The Execute...WithParams extensions rewrite the command's text,
 * bind the values, and run the given call. Afterwards they put back the earlier text and
 * parameters, unless the call returned a reader. The last two methods convert the stored date
 * columns and check that every table can be queried.
 */
using System.Data;
using System.Resources;
using System.Text.RegularExpressions;
using RensaZa.Utils;

using DependencyService = Microsoft.Maui.Controls.DependencyService;

namespace RensaZa.Database;

public static class DbTools
{
    public static string DbFile(string dbFile)
    {
        // For "master" this gives "<files path>/master.sqlite3".
        return Path.Combine(DependencyService.Get<Utils.DependencyService.ICrossPlatform>().GetFilesPath(), dbFile + ".sqlite3");
    }

    public static void UpdateDb(IDbCommand command, ResourceManager rm)
    {
        command.CommandText = "PRAGMA user_version";

        // SQLite returns user_version as an Int64. A negative value stops the upgrade before any
        // script runs.
        var version = (long)(command.ExecuteScalar() ?? -1);
        if (version < 0) throw new Exception("Couldn't retrieve user_version from database");

        try
        {
            while (true)
            {
                // The version is raised before the lookup. A database at version 3 tries String4,
                // then String5, and so on, and the loop stops at the first id that has no resource
                // string.
                var commands = GetScriptCommands(rm, ++version);
                if (commands == null) break;

                command.CommandText = "BEGIN";
                command.ExecuteNonQuery();
                foreach (var cmd in commands)
                {
                    command.CommandText = cmd;
                    command.ExecuteNonQuery();
                }

                // The new version is written inside the same transaction as the script, so a
                // script and its version number are committed together.
                command.CommandText = $"PRAGMA user_version = {version}";
                command.ExecuteNonQuery();
                command.CommandText = "COMMIT;";
                command.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            // When the exception is rethrown, version still holds the id of the script that was
            // running.
            command.CommandText = "ROLLBACK;";
            command.ExecuteNonQuery();

            LogUtils.Log(e.ToString());
            throw new Exception($"Error during database update. Script with id {version} failed", e);
        }
    }

    private static List<string>? GetScriptCommands(ResourceManager rm, long id)
    {
        var script = rm.GetString(("String" + id));
        if (script == null) return null;

        // Each script is cut at every ';' and blank pieces are dropped, so each resulting
        // statement runs on its own.
        var commands = script.Split(';')
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        return commands;
    }

    /// <summary>
    /// Replaces every '?' with a parameter name like '@0', '@1', '@2', ...<br />
    /// Then adds all objects in 'parameters' in their order of appearance as parameters to the command object
    /// </summary>
    private static void ApplyParamsCommand(IDbCommand command, IReadOnlyList<object?> parameters)
    {
        // The counter starts at -1, so the first '?' becomes @0, the second @1, and so on. Extra
        // parameters beyond the last '?' are never bound.
        var count = -1;
        command.CommandText = Regex.Replace(command.CommandText, "\\?", (_) =>
        {
            var index = $"@{++count}";
            if (count >= parameters.Count) throw new ArgumentException("Not enough parameters provided");

            // A null value is stored as DBNull.Value.
            command.Parameters.AddWithValue(index, parameters[count] ?? DBNull.Value);
            return index;
        });
    }

    /// <summary>
    /// Stores the original commandText and the parameters temporarily and restores them later,
    /// except after a reader: it still uses the command, which may not change while it is open
    /// </summary>
    private static T PrepareCommandWithParams<T>(IDbCommand command, IReadOnlyList<object> parameters, Func<T> block)
    {
        var originalCommandText = command.CommandText;
        var originalParams = command.Parameters.Cast<object>().ToList();

        // The command's old parameters are cleared, so only the values for this call are bound
        // while the block runs.
        command.Parameters.Clear();

        ApplyParamsCommand(command, parameters);
        var result = block();
        // A reader still uses the command while it is open, so the rewritten text and the new
        // parameters stay in place.
        if (result is IDataReader) return result;

        command.CommandText = originalCommandText;
        command.Parameters.Clear();
        originalParams.ForEach(o => command.Parameters.Add(o));

        return result;
    }

    /// <summary>
    /// Replaces every '?' in the command's text with the parameter name representing the parameter position, e.g. the first parameter = '@0'<br />
    /// Adds all objects in 'parameters' in their order of appearance to the 'Parameters' property of 'command'<br />
    /// If there are more '?' in the command's text than there are 'parameters', an Exception will be thrown
    /// </summary>
    public static int ExecuteNonQueryWithParams(this IDbCommand command, params object[] parameters)
    {
        // The method group is passed in, so the command runs only after the placeholders have been
        // rewritten and the values bound.
        return PrepareCommandWithParams(command, parameters, command.ExecuteNonQuery);
    }
    public static IDataReader ExecuteReaderWithParams(this IDbCommand command, params object[] parameters)
    {
        return PrepareCommandWithParams(command, parameters, command.ExecuteReader);
    }
    public static object? ExecuteScalarWithParams(this IDbCommand command, params object[] parameters)
    {
        return PrepareCommandWithParams(command, parameters, command.ExecuteScalar);
    }

    public static void ConvertToNewDateFormat(IDbCommand command)
    {
        // All rows are loaded before the loop, and the loop then reuses the same command for each
        // update.
        var ctFahrten = NorsavanDataTable<NorsavanDataRow>.FromQuery("select _id, Datum, Tageszeit from ctfahrtenprotokoll", command);
        foreach (var row in ctFahrten)
        {
            try
            {
                long id = row["_id"] as long? ?? throw new Exception("Couldn't get id");
                object date = row["Datum"] ?? throw new Exception("Couldn't get date");
                // A text value that parses as a long is taken as a tick count, so "0" becomes
                // DateTime.MinValue. Any other value is written back unchanged.
                if (date is string dateString && long.TryParse(dateString, out var dateInt)) date = new DateTime(dateInt);

                object time = row["Tageszeit"] ?? throw new Exception("Couldn't get time");
                if (time is string timeString && long.TryParse(timeString, out var timeInt)) time = new DateTime(timeInt);

                command.CommandText = "update ctfahrtenprotokoll set Datum=?, Tageszeit=? where _id=?";
                command.ExecuteNonQueryWithParams(date, time, id);
            }
            catch (Exception ex)
            {
                // A row that fails is logged and skipped, and the remaining rows are still
                // converted.
                LogUtils.Log(ex.ToString());
            }
        }
    }

    public static bool TestDatabase(Microsoft.Data.Sqlite.SqliteCommand command)
    {
        try
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            var tableReader = command.ExecuteReader();

            List<string> tables = new();
            while (tableReader.Read())
            {
                tables.Add(tableReader.GetString(0));
            }

            // All table names are collected and the reader is closed before the command is reused,
            // because its text cannot change while the reader is open.
            tableReader.Close();

            foreach (var table in tables)
            {
                // Double quotes inside a table name are doubled, so the name stays one quoted
                // identifier.
                command.CommandText = "select * from \"" + table.Replace("\"", "\"\"") + "\"";
                command.ExecuteNonQuery();
            }
        }
        catch (Exception)
        {
            // Any failure, whether listing the tables or querying one of them, gives false.
            return false;
        }

        return true;
    }
}
