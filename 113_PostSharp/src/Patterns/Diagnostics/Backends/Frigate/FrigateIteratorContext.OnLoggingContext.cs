/*
 * Records an iterator as a series of segments of one logical activity. Open and every Resume open
 * a new Segment through the shared helper, and every Suspend and the final Dispose close it, so
 * each stretch between suspensions becomes its own segment.
 */
using System.Collections;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal partial class FrigateIteratorContext : IteratorLoggingContext, ILogicalContext
    {
        public FrigateIteratorContext(
            LoggingBackend backend, IEnumerator iterator, ref LogMemberInfo memberInfo)
            : base( backend, iterator, ref memberInfo )
        {
            this.logicalContextImpl = new FrigateLogicalContextImpl( this );
        }

        public override void Open()
        {
            base.Open();
            this.logicalContextImpl.Open( ActivityKind.Segment );
        }

        public override void Resume()
        {
            base.Resume();
            this.logicalContextImpl.Open( ActivityKind.Segment );
        }

        public override void Suspend()
        {
            base.Suspend();
            // Closing here pairs with the Open in Resume, so the next Resume starts a fresh
            // segment rather than continuing this one.
            this.logicalContextImpl.Close();
        }

        public override void Dispose()
        {
            base.Dispose();
            this.logicalContextImpl.Close();
        }

        void ILogicalContext.AppendChild( ActivityAddress address )
        {
            this.logicalContextImpl.AppendChild( address );
        }

        ActivityAddress ILogicalContext.Activity
        {
            get { return this.logicalContextImpl.Activity; }
        }



        public ActivityAddress LogicalActivity
        {
            get { return this.logicalContextImpl.LogicalActivity; }
        }
    }
}
