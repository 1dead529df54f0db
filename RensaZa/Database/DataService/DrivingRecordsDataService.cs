/*
 * Reads and writes the local driving log table ctfahrtenprotokoll and records writes in
 * cutFahrtenprotokoll before calling SyncClass.Inst.Sync. The reads count only rows whose
 * InaktivAb is null, except GetLastKmBis, which scans all rows. FetchThousandGroups and
 * FetchRecords each run their query and store the result in a public cache property, which keeps
 * the previous list until that method is called again. The write methods open a command from
 * AuthenticationManager.Inst.Db and run several statements on it in a fixed order, where each step
 * depends on the one before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;

namespace RensaZa.Database.DataService
{
    public static class DrivingRecordsDataService
    {
        private static CtPreferences CtPreferences => CtPreferences.Instance;

        /// <summary>
        /// Set only by FetchThousandGroups and null until it first runs.
        /// </summary>
        public static List<ThousandGroup> ThousandGroupsCache { get; private set; }
        /// <summary>
        /// Set only by FetchRecords and null until it first runs.
        /// </summary>
        public static List<SimpleDrivingRecord> DrivingRecordsCache { get; private set; }

        public static List<ThousandGroup> FetchThousandGroups()
        {
            // Groups the live trips by TausenderGruppe, highest group first. A null group gives a
            // ThousandGroup with a null group number, and the double casts are needed because the
            // query returns integers as long. Example: two trips in group 3 of 40 and 60 km give
            // the values 3, 100 and 2.
            var thousandGroups = NorsavanDataTable<NorsavanDataRow>.FromQuery(
                "select f.TausenderGruppe as tGroup, ifnull(Sum(KmBis - KmVon), 0) as distance, " +
                "count(*) as trips from ctfahrtenprotokoll f where InaktivAb is null " +
                "group by TausenderGruppe order by f.TausenderGruppe desc",
                AuthenticationManager.Inst.Db, "Bez")
            .Select(row =>
                new ThousandGroup(
                    row["tGroup"] is long ? (int)(long)row["tGroup"] : null,
                    (int)(long)row["distance"],
                    (int)(long)row["trips"])).ToList();

            ThousandGroupsCache = thousandGroups;
            return thousandGroups;
        }

        public static List<SimpleDrivingRecord> FetchRecords()
        {
            // Distanz is computed per trip as KmBis - KmVon. Rows come newest date first and,
            // within a date, latest Tageszeit first.
            var records = NorsavanDataTable<FahrtenprotokollDataRow>.FromQuery(
                    "select _id, Fahrstrecke, Kennzeichen, Datum, Tageszeit, Strassenzustand_ID, Witterung_ID," +
                    " (KmBis - KmVon) as Distanz, TausenderGruppe,UnterschriftBegleiter, UnterschriftBewerber " +
                    "from ctfahrtenprotokoll where InaktivAb is null order by Datum desc, Tageszeit desc",
                    AuthenticationManager.Inst.Db, "Bez")
                .Select(row => new SimpleDrivingRecord(row)).ToList();

            DrivingRecordsCache = records;
            return records;
        }

        public static int GetTotalDistance()
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Sums the distance of the live trips in the highest TausenderGruppe, treating a null
            // group as 0. Example: if groups 1 and 2 exist, only the group 2 trips are added. With
            // no live trips, max yields null, no row matches, and the outer ifnull returns 0.
            cmd.CommandText = "select ifnull(Sum(KmBis-KmVon),0) from ctfahrtenprotokoll where InaktivAb is null " +
                              "and ifnull(TausenderGruppe,0) = (select max(ifnull(TausenderGruppe,0)) " +
                              "from ctfahrtenprotokoll where InaktivAb is null)";
            return (int)(long)cmd.ExecuteScalar();
        }

        public static void DeleteRecord(long fahrtId)
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Removes any pending row for this trip first. Matching on Abs(_ID) catches the row
            // whether its _id is stored positive or negated (see ReUploadAlleFahrten).
            cmd.CommandText = "delete from cutFahrtenprotokoll where Abs(_ID) = " + fahrtId;
            cmd.ExecuteNonQuery();

            // Copies the trip into cutFahrtenprotokoll with InaktivAb set to now and the current
            // ticket as TAN. This must run before the delete below because it selects from the
            // live row.
            cmd.CommandText = "insert into cutFahrtenprotokoll (InaktivAb, TAN, _id, Datum, KmVon, KmBis, " +
                              "Kennzeichen, Tageszeit, Fahrstrecke, Strassenzustand_ID, Witterung_ID, UnterschriftBegleiter, " +
                              $"UnterschriftBewerber, Track, Created) select "
                              + Tools.SQLD(DateTime.Now) + Tools.SQLD(CtPreferences.Ticket) +
                              " _id, Datum, KmVon, KmBis, Kennzeichen,Tageszeit, Fahrstrecke, Strassenzustand_ID, Witterung_ID, UnterschriftBegleiter, " +
                              $"UnterschriftBewerber, Track, Created from ctfahrtenprotokoll where _ID = {fahrtId}";
            cmd.ExecuteNonQuery();

            cmd.CommandText = $"delete from ctfahrtenprotokoll where _ID = {fahrtId}";
            cmd.ExecuteNonQuery();

            SyncClass.Inst.Sync(true);
        }

        public static FahrtenprotokollDataRow GetFahrt(long fahrtId)
        {
            // First throws when no row has this id, and GetDrivingRecord relies on that.
            return NorsavanDataTable<FahrtenprotokollDataRow>.FromQuery(
                $"select * from ctfahrtenprotokoll where _id = {fahrtId}", AuthenticationManager.Inst.Db, "Bez").First();
        }

        public static DrivingRecord GetDrivingRecord(long fahrtId)
        {
            try
            {
                // Any exception, including a missing trip from GetFahrt, is turned into null.
                return new DrivingRecord(GetFahrt(fahrtId));
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public static string GetLastKennzeichen()
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Takes the plate of the live trip with the highest _id. The 'as string' cast yields
            // null when there are no live trips.
            cmd.CommandText = "select Kennzeichen from ctfahrtenprotokoll where InaktivAb is null order by _id desc limit 1";
            return cmd.ExecuteScalar() as string;
        }
        
        public static string[] GetAlleKennzeichen()
        {
            return NorsavanDataTable<NorsavanDataRow>.FromQuery(
                "select distinct Kennzeichen from ctfahrtenprotokoll where InaktivAb is null order by Kennzeichen", AuthenticationManager.Inst.Db, "Bez").Select(row=>row["Kennzeichen"].ToString()).ToArray();
        }

        public static int GetLastKmBis(string kennzeichen)
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Unlike the other reads, this does not filter on InaktivAb, so rows with InaktivAb
            // set still count. It returns 0 when the plate has no trips.
            cmd.CommandText = "select ifnull(max(KmBis),0) from ctfahrtenprotokoll where Kennzeichen = " + Tools.Sql(kennzeichen);
            return (int)(long)cmd.ExecuteScalar();
        }

        public static void SaveFahrt(DrivingRecord record)
        {
            // The start and end kilometres come from Distance.AlreadyDriven and Distance.Total.
            // The time of day is stored as a DateTime on the date of DateTime.MinValue, the plate
            // and track name are trimmed, and a missing Track passes null.
            SaveFahrt(record.Id, record.Date.Date, record.Distance.AlreadyDriven.Value,
                      record.Distance.Total.Value, record.LicencePlate.Trim(),
                      DateTime.MinValue + record.TimeOfDay, record.TrackName.Trim(), (int)record.RoadCondition.Value,
                      (int)record.Weather.Value, record.SignatureCompanion, record.SignatureCandidate, record.Track?.ToBytes());
        }

        private static void SaveFahrt(long fahrtId, DateTime date, long kmVon, long kmBis, string kennzeichen,
                                      DateTime tageszeit, string fahrstrecke, long strassenzustand, long witterung,
                                      MemoryStream unterschriftBegleiter, MemoryStream unterschriftBewerber,
                                      IEnumerable track)
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Any pending row for this trip, with a positive or a negated _id, is removed before
            // the new one is written.
            cmd.CommandText = "delete from cutFahrtenprotokoll where Abs(_id) = ?";
            cmd.ExecuteNonQueryWithParams(fahrtId);

            // One array serves both inserts. Its 13th value, fahrtId, fills Created, and its 14th,
            // the ticket, fills TAN in the pending table.
            object[] values = { fahrtId, date, kmVon, kmBis,
                kennzeichen, tageszeit, fahrstrecke,
                strassenzustand, witterung,
                unterschriftBegleiter.ToArray(), unterschriftBewerber.ToArray(), track,
                 fahrtId, CtPreferences.Ticket };
            cmd.CommandText =
                "insert or replace into cutFahrtenprotokoll (_id, Datum, KmVon, KmBis, Kennzeichen, Tageszeit, " +
                "Fahrstrecke, Strassenzustand_ID, Witterung_ID, UnterschriftBegleiter, UnterschriftBewerber, Track, Created, TAN) " +
                "values (?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            cmd.ExecuteNonQueryWithParams(values);

            // The live row takes the same values plus TausenderGruppe, which is set to the highest
            // group in the table when the insert runs, so a saved trip joins the current group. On
            // an empty table that max is null.
            cmd.CommandText = "Insert OR Replace into ctFahrtenprotokoll (_id, Datum, KmVon," +
                              " KmBis, Kennzeichen, Tageszeit, Fahrstrecke, Strassenzustand_ID, Witterung_ID, " +
                              "UnterschriftBegleiter, UnterschriftBewerber, Track, Created, TausenderGruppe) " +
                              "select ?,?,?,?,?,?,?,?,?,?,?,?,?, max(TausenderGruppe) from ctfahrtenprotokoll";
            cmd.ExecuteNonQueryWithParams(values);

            SyncClass.Inst.Sync(false);
        }

        public static void ReUploadAlleFahrten()
        {
            using var cmd = AuthenticationManager.Inst.Db;
            // Turns every negative _id in cutFahrtenprotokoll positive before syncing; for
            // example, a row with _id -5 becomes 5.
            cmd.CommandText = "update cutFahrtenprotokoll set _id = -_id where _id < 0";
            cmd.ExecuteNonQuery();
            SyncClass.Inst.Sync(false);
        }
    }
}
