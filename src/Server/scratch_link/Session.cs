/*
 * Base of the Newtonsoft.Json sessions speaking JSON-RPC 2.0 over a WebSocket, taking the socket's
 * message and close events. A subclass overrides DidReceiveCall and answers by calling completion
 * with a result or an error; SendResponse turns that into the reply. Calls it does not handle get
 * method not found. A thrown exception is answered as an error instead.
 */
#nullable disable
using System;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace scratch_link
{
	internal class Session : IDisposable
	{
		private readonly IWebSocketConnection _webSocket;

		protected Session(IWebSocketConnection webSocket, int recvBufferSize, int sendBufferSize)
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

		protected virtual Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
		{
			return completion(null, JsonRpcException.MethodNotFound(method));
		}

		/// <summary>
		/// Sends a request with no id, so no answer comes back; the send is started but not
		/// awaited.
		/// </summary>
		protected void SendRemoteRequest(string method, JObject parameters = null)
		{
			JObject request = new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("method", method));
			if (parameters != null)
			{
				request.Add("params", parameters);
			}
			_webSocket.Send(request.ToString(Formatting.None));
		}

		private async void OnMessage(string message)
		{
			JToken id = null;
			try
			{
				// Unparsable text throws while id is still null, so it gets no reply. A missing
				// method throws after id is set, so it is answered with -32500.
				JObject request = JObject.Parse(message);
				id = request["id"];
				string method = request["method"].ToObject<string>();
				// A params value that is not a JSON object reaches DidReceiveCall as null.
				await DidReceiveCall(method, request["params"] as JObject, (result, error) => SendResponse(id, result, error));
			}
			catch (JsonRpcException e)
			{
				await SendResponse(id, null, e);
			}
			catch (Exception e)
			{
				await SendResponse(id, null, JsonRpcException.ApplicationError(e.Message));
			}
		}

		private async Task SendResponse(JToken id, JToken result, JsonRpcException error)
		{
			// a request without an id is a notification: it gets no answer
			if (id == null)
			{
				return;
			}

			JObject response = new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", id));
			if (error == null)
			{
				response.Add("result", result);
			}
			else
			{
				response.Add("error", new JObject(new JProperty("code", error.Code), new JProperty("message", error.Message)));
			}
			try
			{
				await _webSocket.Send(response.ToString(Formatting.None));
			}
			catch (Exception)
			{
				// the socket closed before the answer: no one is left to answer
			}
		}
	}
}
