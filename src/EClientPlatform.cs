/*
 * Client platforms numbered 0 to 6, with Unknown as zero default.
 */
namespace NorriVo.SignalClient
{
    public enum EClientPlatform
    {
        Unknown, 
        iOS, 
        Android, 
        Windows, 
        WindowsEditor, 
        MacOS, 
        MacOSEditor, 
    }
}
