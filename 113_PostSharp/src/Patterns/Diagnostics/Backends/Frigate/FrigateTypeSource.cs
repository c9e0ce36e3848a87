/*
 * A type source for the Frigate backend that reports the backend as enabled for every log level,
 * so this source never filters records by level.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal class FrigateTypeSource : LoggingTypeSource
    {
        public FrigateTypeSource(LoggingNamespaceSource parent, Type type) 
            : base(parent, type)
        {

        }


        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }

    }
}
