/*
 * The exception is itself the JSON-RPC error: Session sends its Code and Message. Factories give
 * -32600, -32601, -32602, and -32500 for other failures.
 */
using System;

namespace scratch_link
{
	internal class JsonRpcException : Exception
	{
		public int Code { get; }

		public JsonRpcException(int code, string message) : base(message)
		{
			Code = code;
		}

		public static JsonRpcException InvalidRequest(string message) => new JsonRpcException(-32600, message);
		public static JsonRpcException MethodNotFound(string method) => new JsonRpcException(-32601, $"method not found: {method}");
		public static JsonRpcException InvalidParams(string message) => new JsonRpcException(-32602, message);
		public static JsonRpcException ApplicationError(string message) => new JsonRpcException(-32500, message);
	}
}
