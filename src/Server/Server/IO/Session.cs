/*
 * Base of the WebSocket sessions, speaking JSON-RPC 2.0 and taking the socket's message and close
 * events. Subclasses register handlers by method name. OnMessage parses each request, runs the
 * handler and answers with its result or an error. SendNotification pushes server-started
 * messages. Closing the socket runs Dispose, whose virtual overload is where subclasses release
 * their resources.
 */
using Fleck;
using IxvaNia.Extensions;
using IxvaNia.JsonRpc;
using System.Text.Json;

namespace IxvaNia.IO
{
    internal class Session : IDisposable
    {
        /// <summary>
        /// Camel case turns JsonRpc2Error's Code and Message, and the properties of results, into
        /// lowercase-first names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        private readonly IWebSocketConnection _webSocket;

        /// <summary>
        /// A handler gets the method name and params, or null if params is absent; its return value
        /// becomes result, and what it throws becomes error.
        /// </summary>
        protected Dictionary<string, Func<string, JsonElement?, Task<object?>>> Handlers { get; } = [];

        internal Session(IWebSocketConnection webSocket)
        {
            _webSocket = webSocket;
            _webSocket.OnMessage = OnMessage;
            _webSocket.OnClose = Dispose;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected Task SendNotification(string method, object? parameters)
        {
            var notification = new Dictionary<string, object?>
            {
                { "jsonrpc", "2.0" },
                { "method", method },
            };
            if (parameters != null)
            {
                notification["params"] = parameters;
            }
            return _webSocket.Send(JsonSerializer.Serialize(notification, JsonOptions));
        }

        private async void OnMessage(string message)
        {
            JsonElement? id = null;
            object? result = null;
            JsonRpc2Error? error = null;

            try
            {
                // Text that is not JSON throws before id is set, so it gets no answer at all.
                var request = JsonDocument.Parse(message).RootElement;
                // An id given as JSON null is still a non-null element, so that request is
                // answered with id null.
                id = request.TryGetProperty("id");
                var method = request.TryGetProperty("method")?.GetString()
                    ?? throw JsonRpc2Error.InvalidRequest("request must include a method").ToException();
                if (!Handlers.TryGetValue(method, out var handler))
                {
                    throw JsonRpc2Error.MethodNotFound(method).ToException();
                }
                result = await handler(method, request.TryGetProperty("params"));
            }
            catch (JsonRpc2Exception ex)
            {
                error = ex.Error;
            }
            catch (Exception ex)
            {
                // Any other exception becomes code -32500 with its message.
                error = JsonRpc2Error.ApplicationError(ex.Message);
            }

            // a request without an id is a notification: it gets no answer
            if (id == null)
            {
                return;
            }

            var response = new Dictionary<string, object?>
            {
                { "jsonrpc", "2.0" },
                { "id", id },
            };
            if (error == null)
            {
                response["result"] = result;
            }
            else
            {
                response["error"] = error;
            }
            try
            {
                await _webSocket.Send(JsonSerializer.Serialize(response, JsonOptions));
            }
            catch (Exception)
            {
                // the socket closed before the answer: no one is left to answer
            }
        }
    }
}
