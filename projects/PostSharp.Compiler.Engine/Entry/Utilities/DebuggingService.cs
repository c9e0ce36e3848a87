using PostSharp.Platform;
using PostSharp.Platform.NetStandard20;

namespace PostSharp.Sdk
{
    /// <summary>
    /// Lets a developer attach a debugger to the build (<c>/attach</c> on the command line), through the host's
    /// <see cref="IDebuggingService"/>, or else by waiting until a debugger is attached.
    /// </summary>
    public static class DebuggingService
    {
        public static void Launch()
        {
            ( SystemServiceLocator.GetService<IDebuggingService>( false ) ?? new NetStandardDebuggingService() ).Launch();
        }
    }
}
