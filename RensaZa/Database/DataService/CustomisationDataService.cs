/*
 * Reads configuration rows from the local database for the logged-in user: the single
 * personalisation row and the list of training grounds. Both methods return null when no
 * credential is available or when the query throws, after logging the exception, so callers must
 * check for null rather than catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;

namespace RensaZa.Database.DataService
{
    public class CustomisationDataService
    {
        public static CustomisationDataRow GetCustomisationDataRow()
        {
            try
            {
                // FirstOrDefault yields null when the personalisation table is empty, which is the
                // same value returned for a missing credential or an error.
                return AuthenticationManager.Inst.CredentialAvailable
                           ? NorsavanDataTable<CustomisationDataRow>.FromQuery("select * from ctRensaZaPersonalisierung", AuthenticationManager.Inst.Db, "Bez").FirstOrDefault()
                           : null;
            }
            catch (Exception e)
            {
                LogUtils.Log(e.ToString());
                return null;
            }
        }
        public static IEnumerable<UebungsplatzDataRow> GetTrainingGroundsDataRows()
        {
            try
            {
                return AuthenticationManager.Inst.CredentialAvailable
                           ? NorsavanDataTable<UebungsplatzDataRow>.FromQuery("select * from ctUebungsplatz", AuthenticationManager.Inst.Db, "Bez")
                           : null;
            }
            catch (Exception e)
            {
                LogUtils.Log(e.ToString());
                return null;
            }
        }
    }
}
