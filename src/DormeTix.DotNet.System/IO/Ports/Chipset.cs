/*
 * Enumerates serial chipset names; values run from zero in declaration order.
 */
namespace DormeTix.DotNet.System.IO.Ports
{
    public enum Chipset
    {
        CP210x,
        CH340,
        PL2303,
        MAX232
    }
}
