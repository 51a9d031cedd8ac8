/*
 * JSON-RPC error values. -32600, -32601 and -32602 are the standard codes for a bad request, an
 * unknown method and bad params; -32500 covers other failures. ToException lets one be thrown and
 * caught by Session.
 */
namespace IxvaNia.JsonRpc
{
    internal class JsonRpc2Error
    {
        public int Code { get; }
        public string Message { get; }

        private JsonRpc2Error(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public static JsonRpc2Error InvalidRequest(string message) => new(-32600, message);
        public static JsonRpc2Error MethodNotFound(string method) => new(-32601, $"method not found: {method}");
        public static JsonRpc2Error InvalidParams(string message) => new(-32602, message);
        public static JsonRpc2Error ApplicationError(string message) => new(-32500, message);

        public JsonRpc2Exception ToException() => new(this);
    }
}
