using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// The trace categories of the symbol files: the module reader's search for them, and the debug reader.
    /// </summary>
    internal static partial class CoreTrace
    {
        internal static BuildTimeLogger ModuleReader, DebugReader;

        private static readonly bool debugLoggersRegistered = RegisterDebugLoggers();

        private static bool RegisterDebugLoggers()
        {
            BuildTimeLogger.WhenLoggerEnabled( "ModuleReader", l => ModuleReader = l );
            BuildTimeLogger.WhenLoggerEnabled( "DebugReader", l => DebugReader = l );
            return true;
        }
    }
}
