/*
 * Handles push messages and their attachments in the local database. It reads the message view and
 * documents, records a message sent by the user, and marks received messages as shown. The read
 * methods catch every exception and return null. The write methods put rows into a cut table and
 * the matching ct table on one command, then call SyncClass.Inst.Sync.
 */
using System;
using System.Data;
using System.Linq;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;

namespace RensaZa.Database.DataService
{
    public class PushNachrichten2DataService
    {
        /// <summary>
        /// Sorts jpg, jpeg and png files ahead of all other documents, then by file name, so
        /// GetFirstAttachment returns an image when one exists.
        /// </summary>
        private const string CtDocumentOrderBy = " order by case when Endung = 'jpg' or Endung = 'jpeg' or Endung = 'png' then 0 else 1 end, Dateiname ";

        private static CtPreferences CtPreferences => CtPreferences.Instance;

        public static NorsavanDataTable<MessageDataRow> GetNachrichten()
        {
            try
            {
                return NorsavanDataTable<MessageDataRow>.FromQuery("select * from cvSMSCTON order by TimeStamp", AuthenticationManager.Inst.Db, "Bez");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static NorsavanDataTable<DokumentDataRow> GetAllAttachments(long smsctonId)
        {
            try
            {
                // The order clause is appended straight after the message filter, so keep the
                // leading space in CtDocumentOrderBy.
                return NorsavanDataTable<DokumentDataRow>.FromQuery(
                    "select _id, Dateiname, Endung, Datei from ctDokument where SMSCTON_ID = " + smsctonId + CtDocumentOrderBy, AuthenticationManager.Inst.Db, "Bez");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static NorsavanDataTable<DokumentDataRow> GetFirstAttachment(long smsctonId)
        {
            try
            {
                using var cmd = AuthenticationManager.Inst.Db;
                return NorsavanDataTable<DokumentDataRow>.FromQuery(
                    $"select _id, Dateiname, Endung, Datei from ctDokument where SMSCTON_ID = {smsctonId}" + CtDocumentOrderBy + " Limit 1", cmd, "Bez");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SaveNeueNachricht(string text, string filename, string suffix, byte[] data, int? buchungsfreigabeId)
        {
            // The Ticks of this timestamp become the _id in both tables, which links the pending
            // row to the live row, and their bytes fill Checksum.
            var tm = DateTime.Now;
            // Only attachment data is compressed; a null data array is stored as null.
            if (data != null)
                data = NorsavanCompress.Compress(data);

            using var cmd = AuthenticationManager.Inst.Db;
            cmd.CommandText = "Insert OR Replace into cutSMSCTON (_id, KDGesendetDatZeit, Text, Dateiname,Endung,Datei, Buchungsfreigabe_ID, TAN) values (?,?,?,?,?,?,?,?)";
            cmd.ExecuteNonQueryWithParams(tm.Ticks, tm, text, filename, suffix, data, buchungsfreigabeId, CtPreferences.Ticket);

            cmd.CommandText = "Insert OR Replace into ctSMSCTON (_id, TimeStamp, KDGesendet, Text, Checksum) values (?,?,?,?,?)";
            cmd.ExecuteNonQueryWithParams(tm.Ticks, tm, tm, text, BitConverter.GetBytes(tm.Ticks));

            SyncClass.Inst.Sync(true);
        }

        public static void SetKdAngezeigt(bool sync = true)
        {
            using var cmd = AuthenticationManager.Inst.Db;
            var tm = DateTime.Now;
            // Queues every message not yet marked as shown, with the current ticket and time. This
            // must run before the update below, which clears the "KDAngezeigt is null" condition
            // that this insert selects on.
            cmd.CommandText = "Insert OR Replace into cutSMSCTONKDAngezeigt (_id, TAN, KDAngezeigtDatZeit) select _id, ?, ? from ctSMSCTON where KDAngezeigt is null";
            cmd.ExecuteNonQueryWithParams(AuthenticationManager.Inst.CurrentCredential.Ticket, tm);

            cmd.CommandText = "update ctSMSCTON set KDAngezeigt = ?, Checksum = ? where KDAngezeigt is null";
            cmd.ExecuteNonQueryWithParams(tm, BitConverter.GetBytes(tm.Ticks));

            // Pass false to mark messages as shown without starting a sync.
            if (sync) SyncClass.Inst.Sync(true);
        }
    }
}
