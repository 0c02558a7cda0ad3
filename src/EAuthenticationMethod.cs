/*
 * Authentication methods numbered from 1, so zero, the default value, names no member.
 */
namespace NorriVo.SignalClient
{
    public enum EAuthenticationMethod
    {
        SessionRestore = 1, 
        Anonymous, 
        GameCenter, 
    }
}
