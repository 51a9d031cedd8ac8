/*
 * A message string with the name of its encoding; both nullable.
 */
namespace IxvaNia.IO.Bundle
{
    internal class MessageBundle
    {
        public string? Encoding { get; set; }
        public string? Message { get; set; }
    }
}
