/*
 * Wraps TryGetProperty's out parameter in a nullable result, so callers can chain ?. and ??.
 */
using System.Text.Json;

namespace IxvaNia.Extensions
{
    internal static class JsonElementExtensions
    {
        public static JsonElement? TryGetProperty(this JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out var value) ? value : null;
        }
    }
}
