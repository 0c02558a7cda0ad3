/*
 * Delegate type for handlers that receive whether session recovery succeeded.
 */
namespace NorriVo.SignalClient
{
    public delegate void SessionRecoveryEndDelegate(bool success);
}
