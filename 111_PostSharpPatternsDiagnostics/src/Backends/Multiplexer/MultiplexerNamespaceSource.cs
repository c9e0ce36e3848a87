/*
 * Namespace source for the multiplexer, whose level cannot be changed here because levels belong
 * to the child backends.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerNamespaceSource : LoggingNamespaceSource
    {
        public MultiplexerNamespaceSource(MultiplexerBackend multiplexerBackend, LoggingVerbosityConfiguration verbosityConfiguration, string allRolesName) 
            : base(multiplexerBackend, verbosityConfiguration, allRolesName)
        {
        }

        public MultiplexerNamespaceSource(LoggingNamespaceSource parent, string shortName)
            : base(parent, shortName)
        {
        }


        private protected override void SetLevelInternal(LogLevel level)
        {
            // Setting the level to DefaultLevel is accepted and changes nothing; any other level
            // throws.
            if (level != this.DefaultLevel)
            {
                throw new NotSupportedException( "Do not set verbosity on the multiplexer. Instead set it on the child backends." );
            }
        }
    }
}
