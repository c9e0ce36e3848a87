using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp
{
    /// <summary>
    /// The trace categories of the binary layer: the normalization of images by the image loader, and the compile task.
    /// </summary>
    internal static partial class CoreTrace
    {
        internal static BuildTimeLogger AssemblyNormalizer, CompileTask;

        private static readonly bool binaryLoggersRegistered = RegisterBinaryLoggers();

        private static bool RegisterBinaryLoggers()
        {
            BuildTimeLogger.WhenLoggerEnabled( "AssemblyNormalizer", l => AssemblyNormalizer = l );
            BuildTimeLogger.WhenLoggerEnabled( "CompileTask", l => CompileTask = l );
            return true;
        }
    }
}
