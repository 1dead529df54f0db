/*
 * Round-trips a WebSocketConnectorDTO through its ToBytes property and FromBytes. It checks that
 * the response id, command string, column types, row values and DBNull cells survive. It then
 * checks that a decoded frame given another ServerGUID keeps its command and table when encoded
 * again. Finally, a DTO with nothing set must decode to an empty command and an empty table.
 */
using System.Data;
using RensaZa.Database;

namespace RensaZa.Tests;

public class RelayFormatTests
{
    [Fact]
    public void A_frame_carries_its_table_with_column_types_values_and_nulls_and_an_empty_table()
    {
        var table = new DataTable();
        // The column types are expected back in exactly this order, and each column is named after
        // its type.
        var types = new[] { typeof(int), typeof(long), typeof(string), typeof(DateTime), typeof(byte[]), typeof(bool), typeof(double), typeof(decimal) };
        foreach (var type in types) table.Columns.Add(type.Name, type);
        table.Rows.Add(7, 639328252372260999L, "Graz – Süd", new DateTime(2026, 12, 14, 9, 30, 0), new byte[] { 0, 255 }, true, 0.25, 12.5m);
        // A row of only DBNull checks that nulls come back in every column type, including value
        // types such as int, bool and decimal.
        table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

        var sent = new WebSocketConnectorDTO { typ = CommandTyp.ExecuteQuery, ServerGUID = "g", CommandString = "select 1", DT = table };
        // The null-forgiving operator relies on FromBytes returning a frame for bytes that ToBytes
        // produced.
        var received = WebSocketConnectorDTO.FromBytes(sent.ToBytes)!;

        Assert.Equal(sent.Response_ID, received.Response_ID);
        Assert.Equal("select 1", received.CommandString);
        Assert.Equal(types, received.DT.Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal(table.Rows[0].ItemArray, received.DT.Rows[0].ItemArray);
        Assert.All(received.DT.Rows[1].ItemArray, v => Assert.Equal(DBNull.Value, v));

        // Sent on unread with another server GUID, the frame keeps its command and table.
        var forwarded = WebSocketConnectorDTO.FromBytes(sent.ToBytes)!;
        forwarded.ServerGUID = "forwarded";
        var relayed = WebSocketConnectorDTO.FromBytes(forwarded.ToBytes)!;
        // The tuple comparison checks the new GUID, the unchanged command and both rows in one
        // assertion.
        Assert.Equal(("forwarded", "select 1", 2), (relayed.ServerGUID, relayed.CommandString, relayed.DT.Rows.Count));

        // Even an empty DTO must decode: its command comes back as "" and its table has no columns
        // or rows.
        var empty = WebSocketConnectorDTO.FromBytes(new WebSocketConnectorDTO().ToBytes)!;
        Assert.Equal("", empty.CommandString);
        Assert.Equal(0, empty.DT.Columns.Count);
        Assert.Equal(0, empty.DT.Rows.Count);
    }
}
