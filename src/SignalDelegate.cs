/*
 * Delegate type for handlers that take a response code, elapsed time and data.
 */
using System;

namespace NorriVo.SignalClient
{
    public delegate void SignalDelegate(int responseCode, TimeSpan responseTime, string data);
}
