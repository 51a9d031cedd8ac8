/*
 * Starts the server as a child dotnet process on a free loopback port, blocks until its standard
 * output prints a line starting with "Listening", and opens WebSocket clients to it. RpcClient
 * sends JSON-RPC requests with increasing ids and picks incoming messages by id or by method name.
 * Messages that arrive while waiting for something else are kept, so an answer and the
 * notifications around it can be awaited in any order. Disposing the server kills the process
 * tree; disposing a client only disposes its socket.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tests
{
    /// <summary>
    /// Runs the server (Server.dll) on a free port of 127.0.0.1, with extra environment variables if given.
    /// </summary>
    public class ServerProcess : IDisposable
    {
        private readonly Process _process;

        public int Port { get; }

        public ServerProcess() : this(new Dictionary<string, string>())
        {
        }

        protected ServerProcess(IDictionary<string, string> environment)
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped again
            // so the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var startInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Server.dll"), Port.ToString() },
                RedirectStandardOutput = true,
            };
            foreach (var (name, value) in environment)
            {
                startInfo.Environment[name] = value;
            }

            // Completed from the output handler; TrySetResult keeps later "Listening" lines from
            // throwing.
            var listening = new TaskCompletionSource();
            _process = new Process { StartInfo = startInfo };
            _process.OutputDataReceived += (_, e) =>
            {
                // Data is null once the output stream closes; comparing with true treats that as
                // no match.
                if (e.Data?.StartsWith("Listening") == true) listening.TrySetResult();
            };
            _process.Start();
            // Output is read asynchronously from here on; without this the handler never runs and
            // the wait below always times out.
            _process.BeginOutputReadLine();
            // Constructors cannot await, so this blocks. On timeout the process is killed here,
            // because the caller never gets an object to dispose.
            if (!listening.Task.Wait(TimeSpan.FromSeconds(20)))
            {
                Dispose();
                throw new TimeoutException("the server did not start");
            }
        }

        public async Task<RpcClient> Connect(string path)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}{path}"), CancellationToken.None);
            return new RpcClient(socket);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not just the dotnet host.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// JSON-RPC 2.0 over one WebSocket: a request and its answer, or the next notification of a method.
    /// </summary>
    public sealed class RpcClient : IDisposable
    {
        /// <summary>
        /// With WhenWritingNull, a call whose parameters are null sends no "params" member at all.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        private readonly ClientWebSocket _socket;
        /// <summary>
        /// Messages received but not yet claimed by any Call or Notification.
        /// </summary>
        private readonly List<JsonElement> _received = [];
        /// <summary>
        /// Ids start at 1 and grow by one per call on this client.
        /// </summary>
        private int _id;

        internal RpcClient(ClientWebSocket socket)
        {
            _socket = socket;
        }

        /// <summary>The answer: an object with "result" or "error".</summary>
        public async Task<JsonElement> Call(string method, object parameters = null, int seconds = 5)
        {
            int id = ++_id;
            // The anonymous type's property names become the JSON member names; @params is needed
            // because params is a C# keyword.
            var request = JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", id, method, @params = parameters }, Options);
            await _socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, CancellationToken.None);
            // Only a message whose id is a number equal to this request's id counts as its answer;
            // notifications have no id and are skipped.
            return await Next(m => m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.GetInt32() == id, seconds);
        }

        /// <summary>The params of the next notification of that method (and that match).</summary>
        public async Task<JsonElement> Notification(string method, Func<JsonElement, bool> match = null, int seconds = 5)
        {
            // The match sees the message's params, or a default JsonElement when the message has
            // none.
            var message = await Next(m => m.TryGetProperty("method", out var name) && name.GetString() == method
                && (match == null || match(Params(m))), seconds);
            return Params(message);
        }

        /// <summary>The error code of an answer, null when it has a result.</summary>
        public static int? ErrorCode(JsonElement answer)
        {
            // Any answer without "error" counts as a result, so a null return means success.
            return answer.TryGetProperty("error", out var error) ? error.GetProperty("code").GetInt32() : null;
        }

        public void Dispose()
        {
            _socket.Dispose();
        }

        private static JsonElement Params(JsonElement message)
        {
            return message.TryGetProperty("params", out var parameters) ? parameters : default;
        }

        private async Task<JsonElement> Next(Predicate<JsonElement> match, int seconds)
        {
            // One deadline covers the whole wait, however many unrelated messages arrive first.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                // Already buffered messages are checked before reading more. Each new message is
                // appended and the whole list is scanned again, so the oldest match wins.
                int index = _received.FindIndex(match);
                if (index >= 0)
                {
                    var message = _received[index];
                    _received.RemoveAt(index);
                    return message;
                }
                _received.Add(await Receive(timeout.Token));
            }
        }

        private async Task<JsonElement> Receive(CancellationToken token)
        {
            // A message longer than the buffer comes in several reads, which are appended until
            // EndOfMessage.
            var buffer = new byte[65536];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close from the server becomes an exception, so a waiting call fails
                    // instead of waiting for the deadline.
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return JsonDocument.Parse(message.ToArray()).RootElement;
        }
    }
}
