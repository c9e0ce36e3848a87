/*
 * Logs a synchronous custom activity as a CustomActivity record, and is the only context in these
 * files that supports correlation. CreateCorrelationCookie attaches an
 * ActivityCorrelationExtensionRecord to this activity. SetCorrelation on the receiving context
 * fills in the record's Child and marks it Unfulfilled. It also passes wait dependencies to
 * FrigateLoggingContextImpl and can add its activity to a named index of the log file.
 */
using PostSharp.Collections;
using PostSharp.Constraints;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Threading;
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateSyncCustomActivityContext : SyncCustomActivityLoggingContext, IFrigateLoggingContext, ICorrelatedContext, IFrigateCustomActivity
    {
        private FrigateLoggingContextImpl contextImpl;

        /// <summary>
        /// Null until CreateCorrelationCookie runs, and never cleared afterwards. When set, it
        /// blocks a second cookie and stops the context from returning to the pool.
        /// </summary>
        public RecordAddress<ActivityCorrelationExtensionRecord> ActivityCorrelationAddress { get; private set; }

        public FrigateSyncCustomActivityContext( ThreadLoggingContext threadContext ) : base( threadContext )
        {
            this.contextImpl = new FrigateLoggingContextImpl( this );
        }

        public override void Open( LoggingTypeSource source, in OpenActivityOptions options )
        {
            base.Open( source, options );
            this.contextImpl.Open( ActivityKind.CustomActivity, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this.contextImpl.Close( ActivityStatus.Completed );
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityModel IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;

        public override void SetWaitDependency( object waited )
        {
            this.contextImpl.SetWaitDependency( waited );
        }

        public override unsafe void SetCorrelation( CorrelationCookie correlationCookie )
        {
            // The cookie's parent context holds the extension, and this activity becomes its
            // Child. This context must already be opened.
            ActivityCorrelationExtensionRecord* correlationRecord = ((ICorrelatedContext) correlationCookie.ParentContext).ActivityCorrelationAddress.Value;
            (*correlationRecord).Status = ActivityCorrelationStatus.Unfulfilled;
            (*correlationRecord).Child = this.contextImpl.Activity.Address;
        }

        public override unsafe CorrelationCookie CreateCorrelationCookie()
        {
            // Only one cookie per activity: a second call throws.
            if (!this.ActivityCorrelationAddress.IsNull)
            {
                throw new InvalidOperationException();
            }

            FrigateThreadContext threadContext = (FrigateThreadContext) this.ThreadContext;

            this.ActivityCorrelationAddress =
                threadContext.ReserveExtension<ActivityRecord, ActivityCorrelationExtensionRecord>(
                    this.contextImpl.Activity.Address );

            (*this.ActivityCorrelationAddress.Value).Parent = this.contextImpl.Activity.Address;

            return new CorrelationCookie( this );
        }

        protected override void ReturnToPool()
        {
            // Once a correlation record exists, the context is never pooled, because the cookie
            // keeps this object and SetCorrelation reads its ActivityCorrelationAddress.
            if (this.ActivityCorrelationAddress.IsNull)
            {
                base.ReturnToPool();
            }
        }


        void IFrigateCustomActivity.AddToIndex( string indexName )
        {
            // Reaches the owning log file through the activity's page and section.
            this.contextImpl.Activity.Page.Section.File.AppendToIndex( indexName, this.contextImpl.Activity );
        }
    }
}
