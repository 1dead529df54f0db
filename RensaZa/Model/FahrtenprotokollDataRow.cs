/*
 * Exposes typed, read-only values of one driving-record row, each read through the base class
 * indexer by a string key; some keys carry a type suffix after a '|'.
 */
using RensaZa.Database;
using RensaZa.Utils;

namespace RensaZa.Model;

public class FahrtenprotokollDataRow : NorsavanDataRow
{
    private long? _strassenzustandId;
    private long? _witterungId;

    public string Fahrstrecke => this[CallerMemberName()] as string;

    public DateTime Datum => (DateTime)this[CallerMemberName() + "|DateTime"];
    
    public DateTime TimeOfDay => (DateTime)this["Tageszeit|DateTime"];

    /// <summary>
    /// Falls back to KmBis minus KmVon when Distanz holds no long; for example, 1050 and 1000 give
    /// 50.
    /// </summary>
    public int Distance => (int)((this["Distanz"] as long?) ?? (TotalDrivenDistance - AlreadyDrivenDistance));
    
    public int AlreadyDrivenDistance => (int)(long)this["KmVon"];

    public int TotalDrivenDistance => (int)(long)this["KmBis"];

    public string Kennzeichen => this[CallerMemberName()] as string;

    public byte[] Track => this[CallerMemberName()] as byte[];

    /// <summary>
    /// Cached after the first read, so later changes to the column are not seen.
    /// </summary>
    public long StrassenzustandId => _strassenzustandId ??= (long)this["Strassenzustand_ID"];

    public long WitterungId => _witterungId ??= (long)this["Witterung_ID"];

    public ImageSource UnterschriftBegleiter => (ImageSource)this[CallerMemberName() + "|ImageSource"];

    public ImageSource UnterschriftBewerber => (ImageSource)this[CallerMemberName() + "|ImageSource"];

    public int? ThousandGroup
    {
        get
        {
            // Null unless the column holds a long.
            if (this["TausenderGruppe"] is not long value)
                return null;
            return (int)value;
        }
    }
    
}
