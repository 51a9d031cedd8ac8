// Stands in for the Fleck WebSocket server (not served by the package registry): the members the
// server calls, on HttpListener's WebSockets.
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        string Path { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            // The scheme of location is ignored and the prefix is always plain http, so a wss
            // location gets no TLS here, unlike Fleck, which serves wss with a certificate.
            _listener.Prefixes.Add($"http://{uri.Host}:{uri.Port}/");
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Serve(context, config);
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static async Task Serve(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            var webSocketContext = await context.AcceptWebSocketAsync(null);
            var connection = new WebSocketConnection(webSocketContext.WebSocket, context.Request.Url!.AbsolutePath);
            config(connection);
            await connection.Run();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };
        public IWebSocketConnectionInfo ConnectionInfo => this;
        public string Path { get; }

        internal WebSocketConnection(WebSocket socket, string path)
        {
            _socket = socket;
            Path = path;
        }

        public Task Send(string message)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
            return Sending(() => _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None));
        }

        public void Close()
        {
            _ = Sending(() => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
        }

        // One send at a time on a socket; what is sent to a closed socket is dropped, as Fleck does.
        private async Task Sending(Func<Task> send)
        {
            await _sending.WaitAsync();
            try
            {
                await send();
            }
            catch (Exception)
            {
            }
            finally
            {
                _sending.Release();
            }
        }

        internal async Task Run()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                OnOpen();
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Binary messages are read and then dropped in this stub, whereas Fleck
                        // hands them to OnBinary.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        }
                        message.SetLength(0);
                    }
                }
                await Sending(() => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
            }
            catch (Exception)
            {
            }
            // Receive and close errors are swallowed silently here, while Fleck reports them
            // through OnError.
            OnClose();
            _socket.Dispose();
        }
    }
}
