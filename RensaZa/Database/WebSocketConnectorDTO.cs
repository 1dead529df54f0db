using System.Data;
using System.Threading;

#pragma warning disable CS1591

namespace RensaZa.Database;

/// <summary>
/// Binary layout: version, response id, type, server GUID, device id, database, then the
/// length-prefixed compressed command and the length-prefixed table.
/// </summary>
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
    /// Interlocked gives every instance a distinct id across threads. FromBytes overwrites it with
    /// the received one.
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
            // Drops the cached serialization so ToMS rebuilds with the new GUID. The reader keeps
            // its own stream reference, so lazy parsing still works.
            myMS = null;
            _ServerGUID = value ?? "";
        }
    }

    private int Version = 1;
    public CommandTyp typ;

    /// <summary>
    /// The command and table of a received message are parsed on first access to either property.
    /// </summary>
    public DataTable DT {
        get {
            if (myBR is not null) {
                ReadCommandStringAndDataTable();
            }

            return myDataTable;
        }
        set {
            // Assigning discards the unread payload and the cached stream, so the new value is
            // what gets serialized.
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
                var BW = new BinaryWriter(myMS);
                BW.Write(Version);
                BW.Write(Response_ID);
                BW.Write((int)typ);
                BW.Write(ServerGUID == null ? "" : ServerGUID);
                BW.Write(Device_ID);
                BW.Write(InitialDatabase);
                var commandStringBytes = NorsavanCompress.Compress(myCommandString);
                BW.Write(commandStringBytes.Length);
                BW.Write(commandStringBytes);

                var table = DataTableCustomFormatter.Serialize(myDataTable, true);
                BW.Write(table.Length);
                BW.Write(table);
            }

            return myMS;
        }
    }

    public byte[] ToBytes => ToMS.ToArray();

    public static WebSocketConnectorDTO? FromBytes(byte[] bytes)
    {
        WebSocketConnectorDTO? O = new WebSocketConnectorDTO();
        O.myMS = new MemoryStream(bytes);
        O.myBR = new BinaryReader(O.myMS);

        O.Version = O.myBR.ReadInt32();

        // Only version 1 is understood; any other version yields null.
        if (O.Version == 1) {
            O.Response_ID = O.myBR.ReadInt64();
            O.typ = (CommandTyp)O.myBR.ReadInt32();
            O.ServerGUID = O.myBR.ReadString();
            O.Device_ID = O.myBR.ReadString();
            O.InitialDatabase = O.myBR.ReadString();

            return O;
        }

        return null;
    }

    private void ReadCommandStringAndDataTable()
    {
        var commandStringLength = myBR!.ReadInt32();
        var commandStringBytes = myBR.ReadBytes(commandStringLength);

        var dataTableLength = myBR.ReadInt32();
        var dataTableBytes = myBR.ReadBytes(dataTableLength);

        myCommandString = NorsavanCompress.DecompressToString(commandStringBytes);
        myDataTable = DataTableCustomFormatter.Deserialize(dataTableBytes, true);

        // Clearing the reader makes the payload parse only once.
        myBR = null;
        myMS = null;
    }
}
