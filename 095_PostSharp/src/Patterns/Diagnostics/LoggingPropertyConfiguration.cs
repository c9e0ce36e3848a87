/*
 * Holds the settings of one logging property for the backend it was created with: a name, hidden
 * and inherited flags, and a formatter that is asserted non-null on every assignment.
 */
using System;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Platform;

namespace PostSharp.Patterns.Diagnostics
{
    public class LoggingPropertyConfiguration
    {
        internal LoggingBackend Backend { get; }
        public LoggingPropertyName Name { get; }
        private IFormatter formatter;

        public bool IsHidden { get; set; }
        /// <summary>
        /// Defaults to true, so a new property is inherited unless this is turned off.
        /// </summary>
        public bool IsInherited { get; set; } = true;

        [Required]
        public IFormatter Formatter
        {
            get { return this.formatter; }
            set { Invariant.Assert(value != null); this.formatter = value; }
        }

        protected internal LoggingPropertyConfiguration(LoggingBackend backend, LoggingPropertyName name)
        {
            this.Backend = backend;
            this.Name = name;
            // Goes through the setter, so the non-null assertion also runs here; the default
            // formatter stays in place until it is replaced.
            this.Formatter = DefaultFormatter<LoggingFormattingRole, object>.Instance;
        }

        /// <summary>
        /// Throws unless the given backend is the same instance, compared by reference, as the one
        /// this configuration was created with.
        /// </summary>
        internal void VerifyBackend( LoggingBackend backend)
        {
          if ( !object.ReferenceEquals( backend, this.Backend ) )
            throw new ArgumentOutOfRangeException( "The property was created for a different LoggingBackend instance." );
        }
    }
}
