/*
 * Newtonsoft.Json form of the encoding rules: base64 means Base64 text, no encoding means UTF-8
 * text, and anything else throws invalid params.
 */
#nullable disable
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace scratch_link
{
	internal static class EncodingHelpers
	{
		public static byte[] DecodeBuffer(JObject jsonBuffer)
		{
			string message = jsonBuffer["message"].ToObject<string>();
			string encoding = jsonBuffer["encoding"]?.ToObject<string>();
			switch (encoding)
			{
				case "base64":
					return Convert.FromBase64String(message);
				case null:
					return Encoding.UTF8.GetBytes(message);
				default:
					throw JsonRpcException.InvalidParams($"unsupported encoding: {encoding}");
			}
		}

		/// <summary>
		/// Writes into destination. Base64 output also sets encoding; UTF-8 output sets only
		/// message and leaves any earlier encoding in place.
		/// </summary>
		public static void EncodeBuffer(byte[] data, string encoding, JObject destination)
		{
			switch (encoding)
			{
				case "base64":
					destination["encoding"] = encoding;
					destination["message"] = Convert.ToBase64String(data);
					break;
				case null:
					destination["message"] = Encoding.UTF8.GetString(data);
					break;
				default:
					throw JsonRpcException.InvalidParams($"unsupported encoding: {encoding}");
			}
		}
	}
}
