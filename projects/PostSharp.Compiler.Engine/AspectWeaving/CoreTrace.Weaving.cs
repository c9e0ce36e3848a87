using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// The trace categories of the aspect weaver and its infrastructure (enabled by <c>/T:category</c> on the command line).
    /// </summary>
    internal static partial class CoreTrace
    {
        internal static BuildTimeLogger AspectWeaver, AspectInfrastructure;

        private static readonly bool weavingLoggersRegistered = RegisterWeavingLoggers();

        private static bool RegisterWeavingLoggers()
        {
            BuildTimeLogger.WhenLoggerEnabled( "AspectWeaver", l => AspectWeaver = l );
            BuildTimeLogger.WhenLoggerEnabled( "AspectInfrastructure", l => AspectInfrastructure = l );
            return true;
        }
    }
}
