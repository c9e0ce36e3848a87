/*
 * Trace verbosity levels, declared in order from Off to Verbose.
 */
namespace Newtonsoft.Json
{
    public enum TraceLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Verbose
    }
}
