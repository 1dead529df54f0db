/*
 * Keeps a local SQLite database in step with a remote SQL Server database for the signed-in user.
 * A sync request starts one background Worker run, and requests arriving during a run merge into a
 * single follow-up pass instead of running in parallel. Each pass first uploads local rows with
 * positive _id and flags them by negating _id. It then, per download table, deletes local rows
 * whose checksum the server no longer lists and fetches the server rows whose ids are missing
 * locally. IsSyncing, SilentSync and LastSync are bindable, so the UI can show progress and the
 * time of the last successful pass.
 */
using System.Data;
using System.Text;
using RensaZa.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;

namespace RensaZa.Database;

public class SyncClass : BindableObject
{
    /// <summary>
    /// The change callback raises IsVerboseSyncing as well, so bindings to the derived property
    /// refresh when the syncing state flips.
    /// </summary>
    public static readonly BindableProperty IsSyncingProperty =
        BindableProperty.Create(nameof(IsSyncing), typeof(bool),
                                typeof(bool), false, BindingMode.OneWay,
                                propertyChanged: (bindable, _, _) => ((SyncClass)bindable).OnPropertyChanged(nameof(IsVerboseSyncing)));

    /// <summary>
    /// The default is read from the stored preferences when the type initialises, so LastSync shows
    /// the persisted time before any sync has run.
    /// </summary>
    public static readonly BindableProperty LastSyncProperty =
        BindableProperty.Create("LastSync", typeof(DateTime), typeof(DateTime), CtPreferences.LastSync, BindingMode.OneWay);

    private static readonly ParallelOptions ParallelOptions = new() { MaxDegreeOfParallelism = 6 };

    private static CtPreferences CtPreferences => CtPreferences.Instance;

    private bool _resyncRequested = true;

    private bool _silentSync = true;

    /// <summary>
    /// Assigned by the constructor, so the first access to Inst creates the instance and later
    /// accesses reuse it.
    /// </summary>
    private static SyncClass? _innerInstance;

    private SyncClass()
    {
        _innerInstance = this;

        // Any network access other than None starts a silent sync; if a run is already active,
        // this only requests a follow-up pass.
        Connectivity.ConnectivityChanged += (_, e) =>
                                            {
                                                if (e.NetworkAccess != NetworkAccess.None)
                                                    Sync();
                                            };

        PropertyChanged += (_, args) =>
                           {
                               if (args.PropertyName == nameof(LastSync)) {
                                   OnLastSyncChanged?.Invoke();
                               }
                           };
    }

    /// <summary>
    /// True only while a run is active that was not requested silently; this is the state meant for
    /// visible progress.
    /// </summary>
    public bool IsVerboseSyncing => IsSyncing && !SilentSync;

    public static SyncClass Inst => _innerInstance ?? new SyncClass();

    public bool IsSyncing {
        get => (bool)GetValue(IsSyncingProperty);
        private set {
            SetValue(IsSyncingProperty, value);
            OnPropertyChanged(nameof(IsVerboseSyncing));
        }
    }

    public DateTime LastSync {
        get => (DateTime)GetValue(LastSyncProperty);
        private set {
            // Persisted before the bindable value is set, so handlers of OnLastSyncChanged already
            // find the new time in the preferences.
            CtPreferences.LastSync = value;
            SetValue(LastSyncProperty, value);
        }
    }

    /// <summary>
    /// Tables to sync, on this server in upload operations
    /// </summary>
    private static IEnumerable<string> UtTablesMan => _utTablesMan ??= [
        "cutFahrtenprotokoll"
    ];

    private static List<string>? _utTablesMan;

    /// <summary>
    /// Tables to sync, from this server in download operations
    /// </summary>
    private static Dictionary<string, (string filter, int idLength)> SyncTablesMan => _syncTables ??=
        new Dictionary<string, (string filter, int idLength)>
        {
            {"ctFahrtenprotokoll", (" where Kunde_ID = @Kunde_ID", 8)},
            {"ctRensaZaPersonalisierung", (" where Kunde_ID = @Kunde_ID", 4)},
            {"ctUebungsplatz", (" where Kunde_ID = @Kunde_ID", 4)}
        };

    private static Dictionary<string, (string filter, int idLength)>? _syncTables;

    public bool SilentSync {
        get => _silentSync;
        set {
            _silentSync = value;
            OnPropertyChanged(nameof(IsVerboseSyncing));
        }
    }

    public event Action? OnLastSyncChanged;

    /// <summary>
    /// Sync request from UI. If a sync is already in progress, wait untill its done and resync then.
    /// </summary>
    public void Sync(bool silentSync = true)
    {
        // The static bindable property serves as the lock object shared with the Worker's finally
        // block, so checking and setting IsSyncing happen atomically.
        lock (IsSyncingProperty) {
            if (IsSyncing) {
                // A pending follow-up is silent if any merged request asked for silence, because
                // true stays true under the OR.
                SilentSync |= silentSync;
                _resyncRequested = true;
                return;
            }

            try {
                SilentSync = silentSync;
                IsSyncing = true;
                // The run continues on a thread-pool thread, so this method returns at once;
                // IsSyncing stays true until the Worker's finally block clears it.
                Task.Run(Worker);
            }
            catch (Exception ex) {
                LogUtils.Log(ex.ToString());
            }
        }
    }

    private void Worker()
    {
        try {
            do {
                // Cleared before the pass, so a Sync call arriving while SyncInternal runs sets it
                // again and forces another loop iteration.
                _resyncRequested = false;
                if (!SyncInternal()) {
                    return;
                }

                // Only reached when the pass succeeded; a failed pass leaves LastSync unchanged
                // and ends the loop.
                LastSync = DateTime.Now;
            }
            while (_resyncRequested);
        }
        catch (Exception e) {
            LogUtils.Log("Fehler beim Synchronisieren: " + e);
        }
        finally {
            // Runs even after an exception, otherwise every later Sync call would only set the
            // resync flag. A request that came after the loop's last check starts the next run.
            lock (IsSyncingProperty) {
                IsSyncing = false;
                if (_resyncRequested) Sync(SilentSync);
            }
        }
    }

    /// <summary>
    /// Returns false without touching any database when no credentials exist or the device has no
    /// internet access.
    /// </summary>
    private bool SyncInternal()
    {
        if (!Utils.Api.AuthenticationManager.Inst.CredentialAvailable) {
            return false;
        }

        // Check, if there is a network connection
        if (!Connectivity.Current.NetworkAccess.HasFlag(NetworkAccess.Internet)) {
            if (!SilentSync) {
                Application.Current?.Dispatcher.DispatchAsync(async () =>
                    {
                        await NotificationManager.ShowToast("Keine Verbindung zum Internet vorhanden. Es wird synchronisiert, sobald eine Verbindung besteht.");
                    });
            }

            return false;
        }

        // Check, if dbase connection can be opened
        try {
            RemoteDbConn.ResetServerGuid();
            SyncTables();
        }
        catch (Exception ex) {
            LogUtils.Log(ex.ToString());

            // Silent runs only log the error, while requested runs also show a toast chosen by the
            // exception message.
            if (SilentSync) {
                return false;
            }

            if (ex.Message.StartsWith("Unable to get information from SQL Server")) {
                Application.Current?.Dispatcher.DispatchAsync(async () =>
                {
                    await NotificationManager.ShowToast("Server ist nicht erreichbar, bitte prüfen Sie ihre Netzwerkverbindung.");
                });
            }
            else {
                Application.Current?.Dispatcher.DispatchAsync(async () =>
                {
                    await NotificationManager.ShowToast("Synchronisationsfehler: " + ex.Message);
                });
            }

            return false;
        }

        return true;
    }

    private static void SyncTables()
    {
        using (var db = Utils.Api.AuthenticationManager.Inst.Db) {
            try {
                //Remove false references
                db.CommandText =
                    "Update cutFahrtenprotokoll set _id = Abs(_id) where _id < 0 and Abs(_id) not in (select _id from ctfahrtenprotokoll);";
                // Uploaded rows carry a negated _id until the downloaded ctfahrtenprotokoll
                // contains them, for example a row -42 with no 42 there becomes 42 again and is
                // uploaded in this pass.
                db.ExecuteNonQuery();

                // Becomes true when at least one table uploaded a row, which is the condition for
                // running the server-side processing procedure.
                var tabOk = false;
                foreach (var table in UtTablesMan) {
                    using (var dbTemp = Utils.Api.AuthenticationManager.Inst.Db) {
                        tabOk |= UploadTabelle(dbTemp, table);
                    }
                }

                if (tabOk) {
                    RemoteDbConn.ExecuteQuery(
                        "cutTablesVerarbeiten " + CtPreferences.Ticket?.Sql(),
                        60000);
                }
            }
            catch (Exception) {
                // An upload failure still runs the server-side procedure for whatever arrived, and
                // the rethrow makes SyncInternal report the error.
                RemoteDbConn.ExecuteQuery(
                    "utTablesVerarbeitenRensaZa " + CtPreferences.Ticket?.Sql(),
                    60000);
                throw;
            }

            foreach (var table in SyncTablesMan) {
                // When the database is flagged malformed, reaching ctUebungsplatz returns from the
                // method, so that table and any listed after it are not synced.
                if (Utils.Api.AuthenticationManager.Inst.DatabaseMalformed && table.Key == "ctUebungsplatz") {
                    LogUtils.Log("Skipped ctUebungsplatz table cause of malformed database");
                    return;
                }

                // Each table gets its own command from the authentication manager, so parameters
                // added while handling one table stay on that command.
                using (var dbTemp = Utils.Api.AuthenticationManager.Inst.Db) {
                    SyncTabelle(dbTemp, table.Key, table.Value.filter, table.Value.idLength, 120000);
                }
            }
        }
    }

    /// <summary>
    ///     Datentabelle hochladen
    /// </summary>
    private static bool UploadTabelle(IDbCommand db, string table)
    {
        // Rows with negative _id are already uploaded and are excluded, so each row is sent once
        // unless it is restored to a positive _id.
        db.CommandText = $"select * from {table} where _id > 0";
        var reader = db.ExecuteReader();
        var allRowIds = new List<long>();
        while (reader.Read()) {
            try {
                var sql = new StringBuilder($"insert {table} (");
                for (var i = 0; i < reader.FieldCount; i++) {
                    sql.Append($"[{reader.GetName(i).ToLower()}],");
                }

                sql.Length--;
                sql.Append(") values (");
                for (var i = 0; i < reader.FieldCount; i++) {
                    var name = reader.GetName(i).ToLower();
                    var value = reader.GetValue(i);

                    // A string of digits in a column whose name contains one of these words is
                    // read as DateTime ticks and sent as a date value.
                    if (value is string stringValue && name.ContainsAny("datum", "zeit", "von", "bis") &&
                        long.TryParse(stringValue, out var valueLong)) {
                        value = new DateTime(valueLong);
                    }

                    sql.Append(value.SQLD());
                }

                sql.Length--;
                sql.Append(")");

                RemoteDbConn.ExecuteQuery(sql.ToString(), 60000);
                // The id is recorded only after the remote insert succeeded; a row that throws is
                // logged, keeps its positive _id and is tried again on the next sync.
                allRowIds.Add(reader.GetInt64(reader.GetOrdinal("_id")));
            }
            catch (Exception ex) {
                LogUtils.Log(ex.ToString());
            }
        }

        // The reader is closed before the same command runs the updates below.
        reader.Close();

        foreach (var rowId in allRowIds) {
            // Any older flagged copy -rowId is removed before the row itself is negated, for
            // example 7 becomes -7 after a previous -7 is deleted.
            db.CommandText = $"delete from cutFahrtenprotokoll where _id = -{rowId}";
            db.ExecuteNonQuery();
            db.CommandText = $"update {table} set _id = -_id where _id = {rowId}";
            db.ExecuteNonQuery();
        }

        return allRowIds.Any();
    }

    /// <summary>
    /// Synchronizes a given table with a remote server by fetching new data and clearing old data.
    /// </summary>
    private static void SyncTabelle(IDbCommand db, string table, string filter, int idLength = 4, int timeOut = 120000)
    {
        try {
            if (ClearOldData(db, table, filter, idLength, timeOut)) {
                FetchNewData(db, table, filter, idLength, timeOut);
            }
        }
        catch (Exception ex) {
            LogUtils.Log(ex.ToString());
            // Rethrown with the table name, so the toast in SyncInternal tells which table failed.
            throw new Exception($"Tab: {table} Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears old data from a specified table based on a given filter, checksum matching, and timeout.
    /// </summary>
    /// <returns>A boolean indicating whether new data has to be fetched.</returns>
    private static bool ClearOldData(IDbCommand db, string table, string filter, int idLength, int timeOut)
    {
        try {
            var tabOk = false;
            // The server returns all checksums of the filtered rows concatenated into one binary
            // value.
            if (RemoteDbConn.ExecuteScalar($"select dbo.ConcatenateVarbinary(Checksum) from {table}{filter}", timeOut) is byte[] uListbinary) {
                var totLen = uListbinary.Length;
                // Each block holds the id followed by four more bytes, for example idLength 8
                // gives 12-byte blocks, and 120 bytes give 10 checksums.
                var blockLen = idLength + 4;

                // SUBSTR is 1-based, so block N starts at N*blockLen+1; with 12-byte blocks, N=2
                // reads bytes 25 to 36.
                db.CommandText = $"delete from [{table}] where checksum not in(SELECT SUBSTR(@data,N*{blockLen}+1,{blockLen}) FROM VarbinaryToIDListNumbers WHERE N < @max)";
                db.Parameters.AddWithValue("@data", uListbinary);
                db.Parameters.AddWithValue("@max", totLen / blockLen);
                db.ExecuteNonQuery();

                // Rows saved here have no checksum yet; they are not in step with the server, so
                // they do not count. The parameters stay on this command, a fresh one per table.
                db.CommandText = $"select count(*) as Anz from [{table}] where checksum is not null";
                // If the count of local rows that have a checksum equals the server's block count,
                // nothing is fetched.
                tabOk = !((long)db.ExecuteScalar() == (totLen / blockLen));
            }
            else {
                // When the server returns no checksum list, the local table is emptied and nothing
                // is fetched.
                db.CommandText = $"delete from [{table}]";
                db.ExecuteNonQuery();
            }

            return tabOk;
        }
        catch (Exception ex) {
            LogUtils.Log(ex.ToString());
            // On any error the caller fetches anyway, and the fetch skips ids already present
            // locally.
            return true;
        }
    }

    /// <summary>
    /// Fetches new data to be added to the specified table based on the filter given, and performs
    /// necessary operations to update the local database table.
    /// </summary>
    private static void FetchNewData(
        IDbCommand db,
        string table,
        string filter,
        int idLength,
        int timeOut = 60000)
    {
        var command = new StringBuilder("declare @IDs varbinary(max)\n");

        // The local ids are the first idLength bytes of each checksum, hex-encoded and
        // concatenated so they fit into a T-SQL binary literal.
        db.CommandText = $"select group_concat(hex(substr(checksum,1,{idLength})), '') from {table}";
        if (db.ExecuteScalar() is string existingdata) {
            command.Append($"set @IDs = 0x");
            command.Append(existingdata);
            command.Append("\n");
        }
        else {
            // An empty local table leaves @IDs unset, so the whole filtered server table is
            // fetched, and the timeout grows tenfold.
            timeOut *= 10;
        }

        command.Append("select ");
        var columnNames = new List<string>();
        db.CommandText = $"PRAGMA table_info([{table}])";
        var dr2 = db.ExecuteReader();
        while (dr2.Read()) {
            // Column 1 of table_info is the column name; the server select uses this order, so the
            // positional insert below matches the local columns.
            var c = dr2.GetString(1);
            columnNames.Add(c);
            command.Append($"[{c}],");
        }

        dr2.Close();

        command.Remove(command.Length - 1, 1);
        // The left join keeps only server rows whose _ID has no match in @IDs, meaning rows not
        // yet stored locally.
        command.Append($" from {table} left join VarbinaryToIDList({idLength}, @IDs) IDs on {table}._ID = ID {filter} and ID is null");
        var dbData = RemoteDbConn.ExecuteQuery(command.ToString(), timeOut);

        if (dbData.Rows.Count <= 0) {
            return;
        }

        var lastQuery = new StringBuilder($"insert into [{table}] values ");
        var properties = new List<object>();
        foreach (DataRow data in dbData.Rows) {
            // Batches stay within 999 bound parameters per statement; with 10 columns a flush
            // happens at 990 values, so 99 rows go into each insert.
            if (properties.Count + columnNames.Count > 999) {
                lastQuery.Length--;
                db.CommandText = lastQuery.ToString();
                DbTools.ExecuteNonQueryWithParams(db, properties.ToArray());
                properties.Clear();
                lastQuery.Clear();
                lastQuery.Append($"insert into [{table}] values ");
            }

            var newData = data.ItemArray;
            lastQuery.Append($"({string.Join(",", Enumerable.Repeat("?", newData.Length))}),");
            properties.AddRange(newData);
        }

        // Drops the comma after the last value group before the final batch runs.
        lastQuery.Length--;
        db.CommandText = lastQuery.ToString();
        DbTools.ExecuteNonQueryWithParams(db, properties.ToArray());
    }
}
