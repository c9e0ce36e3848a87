/*
 * Thrown when a required service type has no registration; the message carries the type's full
 * name.
 */
using System;

namespace PostSharp.Platform
{
    class SystemServiceNotFoundException : Exception
    {
        public SystemServiceNotFoundException( Type missingServiceType )
            : base( "Service of type '" + missingServiceType.FullName + "' not found." )
        {
        }
    }
}
