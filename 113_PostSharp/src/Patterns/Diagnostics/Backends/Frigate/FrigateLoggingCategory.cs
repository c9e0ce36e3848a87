/*
 * Type source for the Frigate backend that reports every log level as enabled.
 */
using System;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Structure;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Sinks;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    class FrigateLoggingCategory : LoggingTypeSource
    {
        public FrigateLoggingCategory(LoggingNamespaceSource parent, Type type)
            : base( parent, type )
        {
        }


        protected override bool IsBackendEnabled(LogLevel level)
        {
            // No level is filtered out at the backend.
            return true;
        }
    }
    
}
