using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// Build-time trace categories of the hosts and of the engine's entry object; a logger is set only while its
    /// category is enabled (<c>/T:</c> on the command line).
    /// </summary>
    internal static class HostingTrace
    {
        public static BuildTimeLogger PostSharpObject;
        public static BuildTimeLogger Project;

        static HostingTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "PostSharpObject", l => PostSharpObject = l );
            BuildTimeLogger.WhenLoggerEnabled( "Project", l => Project = l );
        }
    }

    /// <summary>
    /// Build-time trace categories shared by the engine and the user-facing tools.
    /// </summary>
    internal static class CommonTrace
    {
        public static BuildTimeLogger UserSettings;
        public static BuildTimeLogger Licensing;

        static CommonTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "UserSettings", l => UserSettings = l );
            BuildTimeLogger.WhenLoggerEnabled( "Licensing", l => Licensing = l );
        }
    }
}
