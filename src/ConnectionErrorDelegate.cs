/*
 * Delegate type for handlers that take a single error message string.
 */
namespace NorriVo.SignalClient
{
    public delegate void ConnectionErrorDelegate(string message);
}
