/*
 * Delegate type for handlers that take a user id and string-keyed init data.
 */
using System.Collections.Generic;

namespace NorriVo.SignalClient
{
    public delegate void ConnectionSuccessDelegate(string userId, Dictionary<string, string> initData);
}
