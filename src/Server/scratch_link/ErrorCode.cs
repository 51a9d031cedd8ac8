/*
 * Failure kinds: connecting, sending data and losing a peripheral connection.
 */
namespace scratch_link
{
	internal enum ErrorCode
	{
		FAILED_CONNECT,
		FAILED_SEND_DATA,
		PERIPHERAL_CONNECTION_LOST,
	}
}
