/*
 * A found drive: peripheral name and id plus its drive type.
 */
namespace IxvaNia.IO.Bundle
{
    internal class DiscoveredDrive : DiscoveredPeripheral
    {
        public DriveType DriveType { get; set; }
    }
}
