/*
 * Device kinds; none comes first, so it is the zero default.
 */
namespace Garvoro
{
    internal enum DeviceType
    {
        none,
        ep,
        roboid,
        robokitRS,
        roe,
    }
}
