/*
 * Ties a synchronous method's logging context to an activity of kind Method in the Frigate log.
 * Opening the context opens that activity, and disposing it closes the activity through the shared
 * FrigateLoggingContextImpl helper. Calls for child activities and activity addresses are passed
 * on to the same helper, and correlation cookies are not supported.
 */
using System;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal class FrigateSyncMethodContext : SyncMethodLoggingContext, IFrigateLoggingContext
    {
        private FrigateLoggingContextImpl contextImpl;

        public FrigateSyncMethodContext(FrigateThreadContext threadContext)
            : base(threadContext)
        {
            this.contextImpl = new FrigateLoggingContextImpl(this);
        }

        public override void Open(ref LogMemberInfo memberInfo)
        {
            // The base context is opened first, so the activity is recorded only after the base
            // state is in place.
            base.Open(ref memberInfo);
            this.contextImpl.Open(ActivityKind.Method, true);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Closing happens after base disposal and always reports Succeeded, whatever the
            // disposing flag is.
            this.contextImpl.Close(ActivityStatus.Succeeded, true);
        }

        void IFrigateLoggingContext.AppendChild(ActivityAddress address, bool addToLogicalContext)
        {
            this.contextImpl.AppendChild(address, addToLogicalContext);
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;

        public override CorrelationCookie CreateCorrelationCookie()
        {
            throw new NotSupportedException();
        }

        public override void SetCorrelation(CorrelationCookie correlationCookie)
        {
            throw new NotSupportedException();
        }
    }
}
