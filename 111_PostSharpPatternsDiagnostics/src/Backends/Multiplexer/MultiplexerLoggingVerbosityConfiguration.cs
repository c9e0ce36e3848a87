/*
 * Holds one verbosity configuration per child backend, and hands that list to every multiplexer
 * type source it creates.
 */
using PostSharp.Patterns.Contracts;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal class MultiplexerLoggingVerbosityConfiguration : LoggingVerbosityConfiguration
    {
        public IReadOnlyList<LoggingVerbosityConfiguration> ChildVerbosities { get; }


        /// <summary>
        /// The child verbosities are indexed like the multiplexer's Backends.
        /// </summary>
        internal MultiplexerLoggingVerbosityConfiguration( [Required] LoggingBackend loggingBackend, IReadOnlyList<LoggingVerbosityConfiguration> childVerbosities ) :
            base( loggingBackend )
        {
            this.ChildVerbosities = childVerbosities;
        }

        /// <summary>
        /// A source created by name gets a null type.
        /// </summary>
        internal override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource source, string sourceName ) =>
            new MultiplexerTypeSource( this.ChildVerbosities, source, sourceName, null );

        /// <summary>
        /// A source created from a type uses the type's FullName as its name and also keeps the
        /// type.
        /// </summary>
        internal override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource source, System.Type type ) =>
            new MultiplexerTypeSource( this.ChildVerbosities, source, type.FullName, type );

    }
}
