/*
 * Service contract that resolves a named logging profile for the aspect instance at a given
 * location.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    interface ILoggingProfileService : IService
    {
        LoggingProfileInfo GetLoggingProfile( SymAspectInstance location, string profileName );
    }
}
