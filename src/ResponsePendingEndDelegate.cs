/*
 * Parameterless delegate type for handlers signalling that a pending response ended.
 */
namespace NorriVo.SignalClient
{
    public delegate void ResponsePendingEndDelegate();
}
