/*
 * Parameterless delegate type for handlers signalling that session recovery has begun.
 */
namespace NorriVo.SignalClient
{
    public delegate void SessionRecoveryBeginDelegate();
}
