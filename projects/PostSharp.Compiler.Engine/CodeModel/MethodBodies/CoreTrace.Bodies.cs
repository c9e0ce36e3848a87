using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// The trace categories of the method-body writers (enabled by <c>/T:category</c> on the command line).
    /// </summary>
    internal static partial class CoreTrace
    {
        internal static BuildTimeLogger ModuleWriter, InstructionWriter;

        private static readonly bool bodyLoggersRegistered = RegisterBodyLoggers();

        private static bool RegisterBodyLoggers()
        {
            BuildTimeLogger.WhenLoggerEnabled( "ModuleWriter", l => ModuleWriter = l );
            BuildTimeLogger.WhenLoggerEnabled( "InstructionWriter", l => InstructionWriter = l );
            return true;
        }
    }
}
