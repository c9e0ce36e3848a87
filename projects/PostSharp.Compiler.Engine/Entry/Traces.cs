using System.Reflection;
using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// Loggers of the engine's own trace categories (enabled by <c>/T:category</c> on the command line).
    /// </summary>
    [Obfuscation( Exclude = true )]
    internal static partial class CoreTrace
    {
        internal static BuildTimeLogger ProjectLoader, MessageLocationResolver;

        static CoreTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "ProjectLoader", l => ProjectLoader = l );
            BuildTimeLogger.WhenLoggerEnabled( "MessageLocationResolver", l => MessageLocationResolver = l );
        }
    }

    /// <summary>
    /// Loggers of the categories shared by the engine and its hosts (user settings, licensing).
    /// </summary>
    [Obfuscation( Exclude = true )]
    public static class CommonTrace
    {
        public static BuildTimeLogger UserSettings, Licensing;

        static CommonTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "UserSettings", l => UserSettings = l );
            BuildTimeLogger.WhenLoggerEnabled( "Licensing", l => Licensing = l );
        }
    }

    /// <summary>
    /// Loggers of the hosting layer (the engine object and the pipe server).
    /// </summary>
    [Obfuscation( Exclude = true )]
    public static class HostingTrace
    {
        public static BuildTimeLogger PostSharpObject, PipeServer;

        static HostingTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "PostSharpObject", l => PostSharpObject = l );
            BuildTimeLogger.WhenLoggerEnabled( "PipeServer", l => PipeServer = l );
        }
    }
}

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Loggers of the licensing checks and of the lines of code that the licence counts.
    /// </summary>
    [Obfuscation( Exclude = true )]
    internal static class LicensingTrace
    {
        internal static BuildTimeLogger Licensing, LinesOfCode;

        static LicensingTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "Licensing", l => Licensing = l );
            BuildTimeLogger.WhenLoggerEnabled( "LinesOfCode", l => LinesOfCode = l );
        }
    }
}
