/*
 * Parameterless delegate type for handlers signalling that a pending response started.
 */
namespace NorriVo.SignalClient
{
    public delegate void ResponsePendingStartDelegate();
}
