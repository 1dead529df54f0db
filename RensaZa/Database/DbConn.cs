/*
 * Opens one SQLite connection to the master database file the first time it is needed, keeps it
 * open for the whole process, and hands out a new command on every access.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace RensaZa.Database;

public static class DbConn
{
    private const string MasterDatabaseFilename = "master";

    private static SqliteConnection? _masterConnection;

    public static IDbCommand MasterDb
    {
        get
        {
            if (_masterConnection != null) return _masterConnection.CreateCommand();

            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = DbTools.DbFile(MasterDatabaseFilename)
            };

            _masterConnection = new SqliteConnection(builder.ToString());
            _masterConnection.Open();

            // The connection is now set, so this recursive call takes the early return; the
            // pending schema scripts therefore run only on this first open.
            IDbCommand command = MasterDb;
            DbTools.UpdateDb(command, MasterDbScripts.ResourceManager);

            return command;
        }
    }
}
