/*
 * Turns JSON message strings into bytes and back. An encoding of base64 means Base64 text, no
 * encoding means UTF-8 text, and any other encoding fails with invalid params (-32602).
 */
using IxvaNia.Extensions;
using IxvaNia.JsonRpc;
using System.Text;
using System.Text.Json;

namespace IxvaNia
{
    internal static class EncodingHelpers
    {
        /// <summary>
        /// message를 encoding(base64, 없으면 UTF-8 문자열)에 따라 바이트로 바꿉니다.
        /// </summary>
        public static byte[] DecodeBuffer(JsonElement buffer)
        {
            // A missing message throws KeyNotFoundException. An encoding given as JSON null counts
            // as absent, since GetString gives null for it.
            var message = buffer.GetProperty("message").GetString()!;
            var encoding = buffer.TryGetProperty("encoding")?.GetString();
            return encoding switch
            {
                "base64" => Convert.FromBase64String(message),
                null => Encoding.UTF8.GetBytes(message),
                _ => throw JsonRpc2Error.InvalidParams($"unsupported encoding: {encoding}").ToException(),
            };
        }

        public static string EncodeBuffer(byte[] data, string? encoding)
        {
            return encoding switch
            {
                "base64" => Convert.ToBase64String(data),
                null => Encoding.UTF8.GetString(data),
                _ => throw JsonRpc2Error.InvalidParams($"unsupported encoding: {encoding}").ToException(),
            };
        }
    }
}
