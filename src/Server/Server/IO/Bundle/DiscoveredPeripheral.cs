/*
 * Name and id of a found peripheral; either may be null.
 */
namespace IxvaNia.IO.Bundle
{
    internal class DiscoveredPeripheral
    {
        public string? Name { get; set; }
        public string? PeripheralId { get; set; }
    }
}
