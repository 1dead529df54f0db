/*
 * Runs SQL on a remote server through a websocket relay and blocks until the matching binary reply
 * arrives. Each request registers a wait handle under its Response_ID. The message handler stores
 * the reply under that id and signals the handle, and the caller then takes the reply out. If no
 * reply arrives in time, the caller reconnects and tries once more. Every query carries a server
 * GUID and database name. These are fetched with the ticket and password and cached for five
 * minutes, and the same fetch also sets DatentraegerId and KundeId. WsClientLock guards the
 * socket, and ServerGuidLock guards the cached GUID.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using RensaZa.Utils;
using RensaZa.websocket_sharp;

namespace RensaZa.Database;

public static class RemoteDbConn
{
    private static readonly ConcurrentDictionary<long, WebSocketConnectorDTO> ResponseDto = new();
    private static readonly ConcurrentDictionary<long, AutoResetEvent> WaitingForAutoResetEvent = new();

    // ReSharper disable once InconsistentNaming
    private static WebSocket? _wsClient;
    private static readonly object WsClientLock = new();

    /// <summary>
    /// The device id is read once, when the class is first used.
    /// </summary>
    private static readonly string DeviceId = CtPreferences.DeviceId;

    private static CtPreferences CtPreferences => CtPreferences.Instance;

    /// <summary>
    /// This preference is read on every Connect, so changing it takes effect at the next reconnect.
    /// </summary>
    private static string EndpointUrl => CtPreferences.UseAlternativeEndpoint
        ? @"wss://relay2.example:65432"
        : @"wss://relay.example:65432";

    public static bool IsConnected => _wsClient is { IsConnected: true };

    // ReSharper disable once InconsistentNaming
    private static string? _serverGuid;
    private static string? _dbName;
    private static readonly object ServerGuidLock = new();
    private static DateTime _serverGuidValidTo = new(0);
    public static int DatentraegerId;
    public static int KundeId;


    public static void Connect()
    {
        lock (WsClientLock)
        {
            if (IsConnected) return;
            // A client that exists but is no longer connected is closed first. C# locks are
            // re-entrant, so calling Disconnect inside this lock is allowed.
            if (_wsClient != null) Disconnect();

            try
            {
                _wsClient = new WebSocket(EndpointUrl);
                _wsClient.OnMessage += wsClient_OnMessage;
                _wsClient.Connect();
            }
            catch (Exception e)
            {
                throw new Exception("Unable to establish a connection to the relay server.", e);
            }

            // Connect can return without throwing and still leave the socket closed, so the state
            // is checked again here.
            if (!IsConnected)
                throw new Exception("Unable to establish a connection to the relay server.");
        }
    }

    public static void Disconnect()
    {
        lock (WsClientLock)
        {
            if (_wsClient != null)
            {
                // Unsubscribing first means a closed client no longer delivers replies into the
                // shared dictionaries.
                _wsClient.OnMessage -= wsClient_OnMessage;
                _wsClient.Close();
            }

            _wsClient = null;
        }
    }

    private static void wsClient_OnMessage(object? sender, MessageEventArgs e)
    {
        try
        {
            if (!e.IsBinary) return;
            WebSocketConnectorDTO answer = WebSocketConnectorDTO.FromBytes(e.RawData);

            // A reply whose id no one is waiting for, such as one that arrives after a timeout, is
            // dropped.
            if (!WaitingForAutoResetEvent.ContainsKey(answer.Response_ID)) return;

            // The reply is stored before the handle is signalled, so the waiting caller finds it
            // as soon as it wakes.
            ResponseDto[answer.Response_ID] = answer;
            WaitingForAutoResetEvent[answer.Response_ID].Set();
        }
        catch (Exception ex)
        {
            LogUtils.Log(ex.ToString());
        }
    }

    private static WebSocketConnectorDTO GetDto(string command)
    {
        try
        {
            // The initializer runs in order. GetServerGuid runs first and fills _dbName,
            // DatentraegerId and KundeId before they are read below. For example, with KundeId 42
            // the text "@Kunde_ID" becomes 42.
            return new WebSocketConnectorDTO
            {
                ServerGUID = GetServerGuid(),
                Device_ID = DeviceId,
                typ = CommandTyp.ExecuteQuery,
                CommandString = command
                    .Replace("@Kunde_ID", KundeId.ToString())
                    .Replace("@Datentraeger_ID", DatentraegerId.ToString()),
                InitialDatabase = _dbName!
            };
        }
        catch (Exception ex)
        {
            LogUtils.Log(ex.ToString());
            throw;
        }
    }

    public static void ResetServerGuid()
    {
        lock (ServerGuidLock)
            _serverGuid = null;
    }

    private static string GetServerGuid()
    {
        lock (ServerGuidLock)
        {
            if (!string.IsNullOrEmpty(_serverGuid) && DateTime.Now <= _serverGuidValidTo)
                return _serverGuid;
            // Everything is cleared before the refresh, so a failed fetch leaves no stale GUID
            // behind.
            _serverGuid = null;
            _dbName = null;
            _serverGuidValidTo = new DateTime(0);

            var dto = new WebSocketConnectorDTO { Device_ID = DeviceId, typ = CommandTyp.RensaZaGetServerGUID };
            // Hyphens are removed from the ticket, '$' and the password are appended, and the
            // characters are reversed. Ticket "AB-CD" with password "xy" gives "yx$DCBA".
            var characters = (CtPreferences.Ticket.Replace("-", "") + "$" + CtPreferences.Password).ToCharArray();
            Array.Reverse(characters);
            dto.CommandString = new string(characters);

            // A ready-made dto is passed in, so ExecuteQuery does not call GetDto, which would
            // call back into this method. The ticket serves only as the sql text in error
            // messages. Each attempt waits 2500 ms.
            var dataTable = ExecuteQuery(CtPreferences.Ticket, 5000, 0, dto);

            // Exactly one row is accepted. No row, or more than one, throws.
            if (dataTable.Rows.Count == 1)
            {
                _serverGuid = dataTable.Rows[0]["ServerGUID"].ToString();
                _dbName = dataTable.Rows[0]["Mandant"].ToString();
                DatentraegerId = (int)dataTable.Rows[0]["Datentraeger_ID"];
                KundeId = (int)dataTable.Rows[0]["Kunde_ID"];
                _serverGuidValidTo = DateTime.Now.AddMinutes(5);
            }
            else
            {
                throw new Exception("Ticket ist nicht registriert bitte warten Sie 10 min und versuchen Sie es nochmal.");
            }

            return _serverGuid;
        }
    }

    public static DataTable ExecuteQuery(string sql, int timeOut = 60000, int counter = 0, WebSocketConnectorDTO? dto = null)
    {
        while (true)
        {
            // The dto is built once and reused on the retry, so both attempts wait for the same
            // Response_ID.
            dto ??= GetDto(sql);
            using var waitHandle = new AutoResetEvent(false);
            // The handle is registered before sending, so a fast reply is not dropped by the
            // handler's ContainsKey check.
            WaitingForAutoResetEvent[dto.Response_ID] = waitHandle;
            MemoryStream ms = dto.ToMS;

            lock (WsClientLock)
            {
                if (!IsConnected) Connect();
                _wsClient!.Send(ms);
            }
            // Each attempt waits half the timeout. With 60000 this is 30 s, so two attempts take
            // about 60 s in total. The result of the wait is not used; the dictionary decides
            // instead.
            waitHandle.WaitOne(timeOut / 2);

            if (ResponseDto.ContainsKey(dto.Response_ID))
            {
                WaitingForAutoResetEvent.TryRemove(dto.Response_ID, out var are);
                ResponseDto.TryRemove(dto.Response_ID, out WebSocketConnectorDTO result);

                // A non-empty CommandString in a reply carries the server's error, which is thrown
                // together with the sql.
                if (result.CommandString.Length > 0)
                    throw new Exception($"{sql}: {result.CommandString}");

                return result.DT;
            }

            // No answer in time: a late one is no longer awaited, and the socket is closed.
            WaitingForAutoResetEvent.TryRemove(dto.Response_ID, out _);
            ResponseDto.TryRemove(dto.Response_ID, out _);
            // With the default counter of 0 there are two attempts. A caller that passes 1 gets
            // only one.
            if (counter >= 1) break;

            // Closing the socket makes the next attempt reconnect, because Connect runs inside the
            // send lock.
            Disconnect();

            counter++;
        }

        // The message gives the whole timeout in seconds, so 60000 is reported as 60.
        LogUtils.Log("Keine Antwort vom Server innerhalb von " + (timeOut / 1000) + " Sekunden.");
        throw new Exception("Keine Antwort vom Server innerhalb von " + (timeOut / 1000) + " Sekunden.");
    }

    public static object? ExecuteScalar(string sql, int timeOut = 60000)
    {
        var dataTable = ExecuteQuery(sql, timeOut);
        // Returns the first column of the first row, or null when the result has no rows.
        return dataTable.Rows.Count > 0 ? dataTable.Rows[0][0] : null;
    }
}
