/*
 * Internal two-member enum where Value is zero, the default, and Null is one.
 */
namespace NorriVo.SignalClient
{
    internal enum EJsonRef
    {
        Value, 
        Null, 
    }
}
