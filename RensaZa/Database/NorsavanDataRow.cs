/*
 * Stores one table row as a list of cell values, whose positions come from the parent table's
 * column map. The string indexer finds a column by name and can convert the value according to a
 * suffix after '|', such as "Spalte|DateTime". Typed subclasses pass CallerMemberName to the
 * indexer, so each property reads the column with its own name. Equality and the hash code depend
 * only on the cell values.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using RensaZa.Utils;

namespace RensaZa.Database;

public class NorsavanDataRow : BindableObject
{
    public INorsavanDataTable _ParentTable;
    /// <summary>
    /// Unboxes the "_id" cell; a DBNull or null cell makes the cast throw.
    /// </summary>
    public long _id => (long)this["_id"];

    /// <summary>
    /// Reads the column named by the parent table's DisplayColumn and casts it to string.
    /// </summary>
    public string AnzeigeSpalte
    {
        get => (string)this[ParentTable.DisplayColumn];
    }

    public INorsavanDataTable ParentTable { get => _ParentTable; 
        set => _ParentTable = value; }

    public List<object> Cells { get => _Cells; set => _Cells = value; }
    public List<object> _Cells = new();

    /// <summary>
    /// Only the text before the first '|' names the column, and only the part after it selects a
    /// conversion; any further parts are ignored.
    /// </summary>
    public object this[string i]
    {
        get
        {
            var parts = i.Split('|');
            object val = Cells[ParentTable.Columns[parts[0]].Index];
            if (parts.Length > 1)
            {
                // A null or DBNull cell maps to null for the DateTime, TimeSpan, ImageSource and
                // Datum_ID conversions, and to false or true for isnotnull and isnull. With invert
                // or an unknown suffix the value is returned as stored.
                if (val == null || val == DBNull.Value)
                {
                    switch (parts[1])
                    {
                        case "invert":
                            break;
                        case "DateTime":
                            val = null;
                            break;
                        case "TimeSpan":
                            val = null;
                            break;
                        case "ImageSource":
                            val = null;
                            break;
                        case "Datum_ID":
                            val = null;
                            break;
                        case "isnotnull":
                            val = false;
                            break;
                        case "isnull":
                            val = true;
                            break;
                    }
                }
                else
                {
                    switch (parts[1])
                    {
                        case "DateTime":
                            // The cell is first taken as a tick count. If that conversion throws,
                            // for example for a date string, the text is parsed with the invariant
                            // culture after removing single quotes.
                            try { val = new DateTime(Convert.ToInt64(val)); }
                            catch
                            {
                                val = Convert.ToDateTime(val.ToString()!.Replace("'", ""),
                                    CultureInfo.InvariantCulture);
                            }

                            break;
                        case "TimeSpan":
                            try
                            {
                                val = new TimeSpan(Convert.ToInt64(val));
                            }
                            catch
                            {
                                // The fallback strips single quotes and reads the text again as a
                                // tick count.
                                val = new TimeSpan(Convert.ToInt64(val.ToString()!.Replace("'", "")));
                            }

                            break;
                        case "MemoryStream":
                            var bytes = (byte[])val;
                            val = new MemoryStream(bytes);
                            break;
                        case "ImageSource":
                            var ba = (byte[])val;
                            // The factory makes a new stream over the same bytes on each call, so
                            // the image can be loaded more than once.
                            val = Microsoft.Maui.Controls.ImageSource.FromStream(() =>
                                new MemoryStream(ba));
                            break;
                        case "ImageSourceCompressed":
                            byte[] ba2 = (byte[])val;
                            // Expects the length-prefixed format written by NorsavanCompress.
                            val = Microsoft.Maui.Controls.ImageSource.FromStream(() => NorsavanCompress.DecompressToMS(ba2));
                            break;
                        case "Datum_ID":
                            val = Tools.DatumIdZuDatum(Convert.ToInt32(val));
                            break;
                        case "isnotnull":
                            val = true;
                            break;
                        case "isnull":
                            val = false;
                            break;
                        case "invert":
                            // Needs a boolean cell; any other type makes the cast throw.
                            val = !(bool)val;
                            break;
                    }
                }
            }

            return val;
        }

        // The setter uses the key as given, with no '|' suffix handling.
        set => Cells[ParentTable.Columns[i].Index] = value;
    }

    /// <summary>
    /// The compiler fills in the calling member's name, which the typed row properties use as the
    /// column name.
    /// </summary>
    public static string CallerMemberName([CallerMemberName] string propName = null) => propName;

    public bool isNull(string i) =>
        Cells[ParentTable.Columns[i].Index] == null || Cells[ParentTable.Columns[i].Index] == DBNull.Value;

    public override bool Equals(object obj)
    {
        // Cells are compared in order with each element's Equals; the parent table plays no part.
        return obj is NorsavanDataRow && Cells.SequenceEqual(((NorsavanDataRow)obj).Cells);
    }

    public override int GetHashCode()
    {
        // From the cells, as Equals compares them.
        return Cells.Aggregate(0, (hash, cell) => HashCode.Combine(hash, cell));
    }
}
