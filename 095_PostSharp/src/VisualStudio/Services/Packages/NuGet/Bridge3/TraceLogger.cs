/*
 * Sends NuGet log output to PostSharp tracing; NuGet's debug, verbose and information messages all
 * go to the information level.
 */
using NuGet.Logging;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3
{
    class TraceLogger : ILogger
    {
        public void LogDebug(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogError(string data)
        {
            TraceUtility.TraceError(data);
        }

        public void LogInformation(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogVerbose(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogWarning(string data)
        {
            TraceUtility.TraceWarning(data);
        }
    }
}
