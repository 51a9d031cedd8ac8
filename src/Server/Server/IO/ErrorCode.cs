/*
 * Session error kinds; the one defined is a lost peripheral connection.
 */
namespace IxvaNia.IO
{
    internal enum ErrorCode
    {
        PeripheralConnectionLost,
    }
}
