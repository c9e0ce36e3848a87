/*
 * Exposes, as a service, whether logging developer mode is enabled.
 */
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    internal interface ILoggingLicensingService : IService
    {
        bool IsDeveloperModeEnabled { get; }
    }
}
