/*
 * Carries one command between client and server over a WebSocket and converts it to and from a
 * versioned binary layout. The layout is a version, a response id, the command type, three header
 * strings, then a length-prefixed compressed command string and a length-prefixed serialized
 * DataTable. FromBytes reads only the header; the payload is parsed lazily by the first access to
 * DT, CommandString or ToMS. ToMS builds the outgoing stream once and caches it until a setter
 * discards it.
 */
using System.Data;
using System.Threading;

#pragma warning disable CS1591

namespace RensaZa.Database;

public class WebSocketConnectorDTO
{
    private static long Response_IDCounter;
    private BinaryReader? myBR;

    private string _ServerGUID = "";
    public string Device_ID = "";
    public string InitialDatabase = "";
    public MemoryStream? myMS;
    private string myCommandString = "";

    private DataTable myDataTable = new DataTable();

    /// <summary>
    /// Each new instance takes the next value atomically; FromBytes then replaces it with the
    /// received id.
    /// </summary>
    public long Response_ID = Interlocked.Increment(ref Response_IDCounter);

    public string ServerGUID {
        get {
            if (_ServerGUID == null) {
                return "";
            }

            return _ServerGUID;
        }
        set {
            // Clears the cached stream so ToMS writes the new value; in FromBytes this drops the
            // received buffer, and only the reader keeps it.
            myMS = null;
            _ServerGUID = value ?? "";
        }
    }

    private int Version = 1;
    public CommandTyp typ;

    public DataTable DT {
        get {
            if (myBR is not null) {
                ReadCommandStringAndDataTable();
            }

            return myDataTable;
        }
        set {
            // Setting before the payload was read discards the unread part, so the received
            // command string is lost unless CommandString was read first.
            myBR?.Dispose();
            myBR = null;
            myMS?.Dispose();
            myMS = null;
            myDataTable = value;
        }
    }

    public string CommandString {
        get {
            if (myBR is not null) {
                ReadCommandStringAndDataTable();
            }

            return myCommandString;
        }
        set {
            myBR?.Dispose();
            myBR = null;
            myMS?.Dispose();
            myMS = null;
            myCommandString = value;
        }
    }

    public MemoryStream ToMS {
        get {
            // A disposed stream reports CanRead false and is rebuilt. ToArray ignores the stream
            // position. A received payload is parsed first, so a rebuild keeps command and table.
            if (myBR is not null) {
                ReadCommandStringAndDataTable();
            }

            if (myMS == null || myMS.CanRead == false) {
                myMS = new MemoryStream();
                var writer = new BinaryWriter(myMS);
                writer.Write(Version);
                writer.Write(Response_ID);
                writer.Write((int)typ);
                writer.Write(ServerGUID == null ? "" : ServerGUID);
                writer.Write(Device_ID);
                writer.Write(InitialDatabase);
                var commandStringBytes = NorsavanCompress.Compress(myCommandString);
                writer.Write(commandStringBytes.Length);
                writer.Write(commandStringBytes);

                var table = DataTableCustomFormatter.Serialize(myDataTable, true);
                writer.Write(table.Length);
                writer.Write(table);
            }

            return myMS;
        }
    }

    public byte[] ToBytes => ToMS.ToArray();

    public static WebSocketConnectorDTO? FromBytes(byte[] bytes)
    {
        WebSocketConnectorDTO? dto = new WebSocketConnectorDTO();
        dto.myMS = new MemoryStream(bytes);
        dto.myBR = new BinaryReader(dto.myMS);

        // Any version other than 1 yields null, and no further bytes are read.
        dto.Version = dto.myBR.ReadInt32();

        if (dto.Version == 1) {
            dto.Response_ID = dto.myBR.ReadInt64();
            dto.typ = (CommandTyp)dto.myBR.ReadInt32();
            dto.ServerGUID = dto.myBR.ReadString();
            dto.Device_ID = dto.myBR.ReadString();
            dto.InitialDatabase = dto.myBR.ReadString();

            return dto;
        }

        return null;
    }

    private void ReadCommandStringAndDataTable()
    {
        // Reads in write order, the command string block before the table block, each preceded by
        // its length.
        var commandStringLength = myBR!.ReadInt32();
        var commandStringBytes = myBR.ReadBytes(commandStringLength);

        var dataTableLength = myBR.ReadInt32();
        var dataTableBytes = myBR.ReadBytes(dataTableLength);

        myCommandString = NorsavanCompress.DecompressToString(commandStringBytes);
        myDataTable = DataTableCustomFormatter.Deserialize(dataTableBytes, true);

        // Clearing the reader makes the payload parse only once; later reads return the cached
        // fields.
        myBR = null;
        myMS = null;
    }
}
