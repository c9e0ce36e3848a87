/*
 * A logging back-end that fails as soon as it is used: creating a record builder, creating a type
 * source and reading options each throw InvalidOperationException telling the caller to set
 * LoggingServices.DefaultBackend.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;
using System.Globalization;

namespace PostSharp.Patterns.Diagnostics.Backends
{
    internal sealed class UninitializedLoggingBackend : LoggingBackend
    {
        internal UninitializedLoggingBackend()
            : base(false)
        {
        }

        private static void Throw()
        {
            // Invariant culture keeps the message the same under any locale, and nameof keeps the
            // property names in step with the code.
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                "The logging back-end has not been initialized. Set the {0}.{1} property before accessing a logged method.", nameof(LoggingServices), nameof(LoggingServices.DefaultBackend)));
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            Throw();

            // Never reached, because Throw always throws; the return is still required since the
            // language cannot tell that Throw never returns.
            return null;
        }

        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            Throw();

            return null;
        }

        protected override LoggingBackendOptions GetBackendOptions()
        {
            Throw();

            return null;
        }
    }
}
