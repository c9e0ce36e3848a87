/*
 * Frigate backend context for an ephemeral logging context. It records one Simple activity, opened
 * right after the base Open as a child of the activation context and closed on Dispose. It accepts
 * no children and does not support correlation.
 */
using System;
using System.Diagnostics;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Structure;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.Sinks;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    class FrigateEphemeralContext : EphemeralLoggingContext, IFrigateLoggingContext
    {
        /// <summary>
        /// Mutable struct kept in a field so Open and Close act on the same state.
        /// </summary>
        private FrigateLoggingContextImpl contextImpl;

        public FrigateEphemeralContext( LoggingBackend backend, ThreadLoggingContext threadContext )
            : base( backend, threadContext )
        {
            this.contextImpl = new FrigateLoggingContextImpl(this);
        }

        public override void Open( LoggingContext parent, LoggingTypeSource typeSource )
        {
            base.Open( parent, typeSource );
            // addToLogicalContext true lets an async parent count this activity on its logical
            // record.
            contextImpl.Open( ActivityKind.Simple, true );
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unavailable leaves the Running status written by Open in place, while the last child
            // is still checked for parallel siblings.
            contextImpl.Close( ActivityStatus.Unavailable, true );
        }

        void IFrigateLoggingContext.AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            // Any activity that tries to open under this context reaches this through its parent's
            // AppendChild and throws.
            throw new NotSupportedException();
        }

        ActivityAddress IFrigateLoggingContext.Activity => contextImpl.Activity;
        ActivityAddress IFrigateLoggingContext.LogicalActivity => contextImpl.LogicalActivity;


        public override CorrelationCookie CreateCorrelationCookie()
        {
            // Correlation is not implemented for ephemeral contexts, so both correlation members
            // throw.
            throw new NotSupportedException();
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }
    }
}
