/*
 * Delegate type for handlers that take a failure code and message.
 */
namespace NorriVo.SignalClient
{
    public delegate void ConnectionFailDelegate(int code, string message);
}
