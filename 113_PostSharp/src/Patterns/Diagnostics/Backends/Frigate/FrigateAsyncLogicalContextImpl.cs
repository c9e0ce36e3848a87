/*
 * Splits an async method's logging into one whole activity record and a chain of segment records,
 * one for each run between suspensions. The whole context is opened once, and each OpenSegment
 * creates a fresh segment context whose parent is the whole activity, so segments become its
 * children. Suspend closes the current segment, Resume opens a new one, and Close ends the segment
 * and then the whole activity. Calls must therefore come in this order: Open, then any
 * Suspend/Resume pairs, then Close.
 */
using System.Runtime.CompilerServices;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal struct FrigateAsyncLogicalContextImpl : ILogicalContext
    {
        private FrigateLogicalContextImpl wholeContextImpl;

        private FrigateLogicalContextImpl segmentContextImpl;

        public FrigateAsyncLogicalContextImpl( LoggingContext owner )
        {
            this.wholeContextImpl = new FrigateLogicalContextImpl( owner );
            // Starts with no owner and a null activity; the first Open replaces it through
            // OpenSegment.
            this.segmentContextImpl = new FrigateLogicalContextImpl();
        }

        public unsafe void AppendChild( ActivityAddress address )
        {
            this.segmentContextImpl.AppendChild( address );
            // Children added to the current segment are also counted on the whole activity, so
            // LogicalChildrenCount totals the children of every segment.
            this.wholeContextImpl.ActivityRecord->LogicalChildrenCount++;
        }

        public ActivityAddress Open( ActivityKind wholeActivityKind, ActivityKind segmentActivityKind )
        {
            this.wholeContextImpl.Open( wholeActivityKind );
            return this.OpenSegment( segmentActivityKind );
        }

        public void Suspend()
        {
            this.CloseSegment();
        }

        private void CloseSegment()
        {
            // Passing false keeps the segment's last child from being marked parallel when the
            // method only suspends.
            this.segmentContextImpl.Close( false );
        }

        public ActivityAddress Resume( ActivityKind segmentActivityKind )
        {
            return this.OpenSegment( segmentActivityKind );
        }

        private ActivityAddress OpenSegment( ActivityKind segmentActivityKind )
        {
            this.segmentContextImpl = new FrigateLogicalContextImpl( this.wholeContextImpl.Owner );
            // Passing the whole context by ref makes the whole activity the segment's parent and
            // updates this field's lastChild, not a copy of the struct.
            this.segmentContextImpl.Open( segmentActivityKind, ref this.wholeContextImpl );
            return this.segmentContextImpl.Activity;
        }

        public void Close()
        {
            this.CloseSegment();
            this.wholeContextImpl.Close();
        }


        public ActivityAddress Activity
        {
            get
            {
                // Activity names the current segment, while LogicalActivity names the whole
                // activity that spans all segments.
                return this.segmentContextImpl.Activity;
            }
        }

        public ActivityAddress LogicalActivity
        {
            get
            {
                return this.wholeContextImpl.Activity;
            }
        }

        public void SetWaitDependency( object o )
        {
            this.segmentContextImpl.SetWaitDependency( o );
        }
    }
}
