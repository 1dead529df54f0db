/*
 * Typed row for a training ground whose properties read same-named columns; ZutrittVorhanden
 * unboxes a long and throws on DBNull.
 */
using RensaZa.Database;

namespace RensaZa.Model;

public class UebungsplatzDataRow : NorsavanDataRow
{
    public string Bez => this[CallerMemberName()] as string;

    public string UebungsplatzAdrOderGPS => this[CallerMemberName()] as string;
    public long ZutrittVorhanden => (long)this[CallerMemberName()];
}
