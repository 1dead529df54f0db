/*
 * Converts a DataTable to and from the byte frames the relay sends. Serialize writes a header of
 * column names and type codes, then every cell behind a null flag. Deserialize reads them back in
 * the same order. Write and Read must stay mirror images case by case, since nothing in the stream
 * marks where a value ends.
 */
using System.Data;

namespace RensaZa.Database;

/// <summary>
/// The DataTable format of the relay frames: column count, then name and type code per column,
/// row count, then per cell a null flag and the value. Compressed with NorsavanCompress when asked.
/// </summary>
public static class DataTableCustomFormatter
{
    /// <summary>
    /// The index in this array is the type code sent per column, so reordering it changes the
    /// format. Index 0, string, also stands for every unlisted type.
    /// </summary>
    private static readonly Type[] Types =
    [
        typeof(string), typeof(int), typeof(long), typeof(DateTime), typeof(byte[]), typeof(bool), typeof(double),
        typeof(decimal), typeof(short), typeof(byte), typeof(float), typeof(Guid), typeof(TimeSpan)
    ];

    public static byte[] Serialize(DataTable table, bool compressed)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(table.Columns.Count);
            var codes = new int[table.Columns.Count];
            for (var i = 0; i < codes.Length; i++)
            {
                // IndexOf gives -1 for an unlisted type such as char; Max turns that into 0, so
                // the column is sent as invariant text and comes back as a string column.
                codes[i] = Math.Max(0, Array.IndexOf(Types, table.Columns[i].DataType));
                writer.Write(table.Columns[i].ColumnName);
                writer.Write((byte)codes[i]);
            }

            writer.Write(table.Rows.Count);
            foreach (DataRow row in table.Rows)
                for (var i = 0; i < codes.Length; i++)
                {
                    var value = row[i];
                    // The flag comes before every cell; false means DBNull, and no value bytes
                    // follow.
                    writer.Write(value != DBNull.Value);
                    if (value != DBNull.Value)
                        Write(writer, codes[i], value);
                }
        }

        // The writer's using block has ended, so its bytes are flushed; ToArray still works on a
        // closed MemoryStream.
        var bytes = stream.ToArray();
        return compressed ? NorsavanCompress.Compress(bytes) : bytes;
    }

    public static DataTable Deserialize(byte[] data, bool compressed)
    {
        using var reader = new BinaryReader(new MemoryStream(compressed ? NorsavanCompress.Decompress(data) : data));
        var table = new DataTable();
        var codes = new int[reader.ReadInt32()];
        for (var i = 0; i < codes.Length; i++)
        {
            var name = reader.ReadString();
            codes[i] = reader.ReadByte();
            // A code past the array's 13 entries throws here.
            table.Columns.Add(name, Types[codes[i]]);
        }

        var rows = reader.ReadInt32();
        for (var r = 0; r < rows; r++)
        {
            var values = new object[codes.Length];
            for (var i = 0; i < codes.Length; i++)
                values[i] = reader.ReadBoolean() ? Read(reader, codes[i]) : DBNull.Value;
            table.Rows.Add(values);
        }

        return table;
    }

    private static void Write(BinaryWriter writer, int code, object value)
    {
        switch (code)
        {
            case 1: writer.Write((int)value); break;
            case 2: writer.Write((long)value); break;
            // The Kind byte follows the ticks so that Read can restore Utc, Local or Unspecified.
            case 3: writer.Write(((DateTime)value).Ticks); writer.Write((byte)((DateTime)value).Kind); break;
            // The length prefix tells Read how many bytes to take.
            case 4: writer.Write(((byte[])value).Length); writer.Write((byte[])value); break;
            case 5: writer.Write((bool)value); break;
            case 6: writer.Write((double)value); break;
            case 7: writer.Write((decimal)value); break;
            case 8: writer.Write((short)value); break;
            case 9: writer.Write((byte)value); break;
            case 10: writer.Write((float)value); break;
            // A Guid is always 16 bytes, so it needs no length prefix.
            case 11: writer.Write(((Guid)value).ToByteArray()); break;
            case 12: writer.Write(((TimeSpan)value).Ticks); break;
            // Code 0 arrives here, which covers both string columns and converted unlisted types;
            // BinaryWriter prefixes the string with its length.
            default: writer.Write(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""); break;
        }
    }

    private static object Read(BinaryReader reader, int code) => code switch
    {
        1 => reader.ReadInt32(),
        2 => reader.ReadInt64(),
        3 => new DateTime(reader.ReadInt64(), (DateTimeKind)reader.ReadByte()),
        4 => reader.ReadBytes(reader.ReadInt32()),
        5 => reader.ReadBoolean(),
        6 => reader.ReadDouble(),
        7 => reader.ReadDecimal(),
        8 => reader.ReadInt16(),
        9 => reader.ReadByte(),
        10 => reader.ReadSingle(),
        11 => new Guid(reader.ReadBytes(16)),
        12 => new TimeSpan(reader.ReadInt64()),
        _ => reader.ReadString()
    };
}
