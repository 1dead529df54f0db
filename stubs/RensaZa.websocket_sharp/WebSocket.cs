// Stand-in for the vendored websocket-sharp copy: a synchronous WebSocket client on ClientWebSocket.
using System.Collections.Specialized;
using System.Net.WebSockets;

namespace RensaZa.websocket_sharp
{
    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(bool isBinary, byte[] rawData)
        {
            IsBinary = isBinary;
            RawData = rawData;
        }

        public bool IsBinary { get; }
        public byte[] RawData { get; }
    }

    public class WebSocket
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        private readonly Uri _url;
        private readonly ClientWebSocket _socket = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public WebSocket(string url) => _url = new Uri(url);

        public event EventHandler<MessageEventArgs>? OnMessage;

        public bool IsConnected => _socket.State == WebSocketState.Open;

        /// <summary>Connects, then receives on a thread of its own; failures leave IsConnected false.</summary>
        public void Connect()
        {
            try
            {
                using var timeout = new CancellationTokenSource(ConnectTimeout);
                _socket.ConnectAsync(_url, timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return;
            }
            new Thread(Receive) { IsBackground = true, Name = "websocket " + _url.Host }.Start();
        }

        /// <summary>Sends the stream's whole buffer as one binary message, whatever its position.</summary>
        public void Send(MemoryStream stream)
        {
            var data = stream.ToArray();
            _sendLock.Wait();
            try
            {
                _socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Close()
        {
            try
            {
                if (IsConnected) _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (Exception)
            {
                // the connection is gone either way
            }
            _socket.Dispose();
        }

        private void Receive()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (IsConnected)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = _socket.ReceiveAsync(buffer, CancellationToken.None).GetAwaiter().GetResult();
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;
                    OnMessage?.Invoke(this, new MessageEventArgs(result.MessageType == WebSocketMessageType.Binary, message.ToArray()));
                }
            }
            catch (Exception)
            {
                // the connection dropped; IsConnected tells the caller
            }
        }
    }
}

namespace RensaZa.websocket_sharp.Net
{
    public static class HttpUtility
    {
        public static NameValueCollection ParseQueryString(string query) => System.Web.HttpUtility.ParseQueryString(query);
    }
}
