/*
 * Frigate backend context for a logged iterator, where each run between yields becomes its own
 * Iterator activity. Open and Resume each open a new Running activity under the current activation
 * context, Suspend closes it as Completed, and Dispose closes it as Detached, each step after the
 * base logic. Correlation is not supported.
 */
using System;
using System.Collections;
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
    class FrigateIteratorContext : IteratorLoggingContext, IFrigateLoggingContext
    {
        /// <summary>
        /// Reused for every run: Open overwrites Activity, and Close clears it together with the
        /// last-child pointer.
        /// </summary>
        private FrigateLoggingContextImpl contextImpl;

        public FrigateIteratorContext( LoggingBackend backend )
            : base( backend )
        {
            this.contextImpl = new FrigateLoggingContextImpl(this);
        }

        public override void Open( IEnumerator iterator, ref LogMemberInfo memberInfo )
        {
            base.Open( iterator, ref memberInfo );
            this.contextImpl.Open( ActivityKind.Iterator, true );
        }

        public override void Resume()
        {
            base.Resume();
            // Each resume adds a new sibling record; Open marks the sibling just before it as
            // HasParallelSibling when that sibling is Running or Completed.
            this.contextImpl.Open( ActivityKind.Iterator, true );

        }

        public override void Suspend()
        {
            base.Suspend();
            // The run ends as Completed, and the last child of this run is checked for parallel
            // siblings.
            this.contextImpl.Close( ActivityStatus.Completed, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            // The final close writes the Detached status.
            this.contextImpl.Close( ActivityStatus.Detached, true );
        }


        void IFrigateLoggingContext.AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            // Correlation cannot be set on an iterator context and throws.
            throw new NotSupportedException();
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;
    }

    
}
