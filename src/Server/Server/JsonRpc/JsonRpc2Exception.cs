/*
 * Carries a JsonRpc2Error through a throw, with the error's message as its own.
 */
namespace IxvaNia.JsonRpc
{
    internal class JsonRpc2Exception : Exception
    {
        public JsonRpc2Error Error { get; }

        public JsonRpc2Exception(JsonRpc2Error error) : base(error.Message)
        {
            Error = error;
        }
    }
}
