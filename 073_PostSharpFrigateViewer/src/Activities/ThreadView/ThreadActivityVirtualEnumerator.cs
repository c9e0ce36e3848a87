using System;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.ThreadView
{
    public sealed class ThreadActivityVirtualEnumerator : ActivityVirtualEnumerator
    {
        private RecordAddress<ThreadSegmentRecord> currentThreadSegmentAddress;
        private unsafe ThreadSegmentRecord* currentThreadSegment;
        private RecordAddress<ThreadRecord> threadRecordAddress;
        private readonly unsafe ThreadRecord* threadRecord;

        public unsafe ThreadActivityVirtualEnumerator( IActivityVirtualExpandState expandState, RecordAddress<ThreadRecord> threadRecordAddress )
            : base( expandState )
        {
            this.threadRecordAddress = threadRecordAddress;
            this.threadRecord = (ThreadRecord*) threadRecordAddress.Record;
            this.Reset();
        }

        public override unsafe void Reset()
        {
            base.Reset();

            var firstThreadSegmentAddress = this.threadRecordAddress.Page.GetRecordAddress<ThreadSegmentRecord>( this.threadRecord->FirstThreadSegment );
            this.SetThreadSegment( firstThreadSegmentAddress );
        }

        private unsafe void SetThreadSegment( RecordAddress<ThreadSegmentRecord> threadSegmentAddress, bool moveToPreviousDescendant = false )
        {
            this.SetThreadSegmentCore( threadSegmentAddress );

            var rootActivityAddress = (ActivityAddress) this.currentThreadSegmentAddress.Page.GetRecordAddress<ActivityRecord>( this.currentThreadSegment->Activity );

            if ( moveToPreviousDescendant )
            {
                this.MoveToPreviousDescendantCore( rootActivityAddress );
            }
            else
            {
                 this.Current = rootActivityAddress;
            }
        }
        
        private unsafe void SetThreadSegmentCore( RecordAddress<ThreadSegmentRecord> threadSegmentAddress )
        {
            this.currentThreadSegmentAddress = threadSegmentAddress;
            this.currentThreadSegment = (ThreadSegmentRecord*) this.currentThreadSegmentAddress.Record;
        }

        private unsafe bool IsCurrentThreadSegment()
        {
            return this.Current.Activity->ThreadSegment.Rva == this.currentThreadSegmentAddress.Rva;
        }

        protected override unsafe bool IsHidden( ActivityAddress node )
        {
            return node.Activity->ActivityKind == ActivityKind.Await;
        }

        protected override unsafe ActivityAddress FindLogicalNextSibling( ActivityAddress address )
        {
            if ( address.Activity->ActivityKind == ActivityKind.Thread )
            {
                // Move to the await that is attached at this point.

                var parent = address.Parent;

                if ( parent.Activity->ThreadSegment.Rva == address.Activity->ThreadSegment.Rva )
                {
                    return this.FindNextVisible( address.Parent.NextSibling );
                }
                else
                {
                    return ActivityAddress.Null;
                }

            }
            else
            { 
                return base.FindLogicalNextSibling( address );
            }
        }
        
        protected override unsafe ActivityAddress FindLogicalPreviousSibling( ActivityAddress address )
        {
            if ( address.Activity->ActivityKind == ActivityKind.Thread )
            {
                // Move to the await that is attached at this point.

                var parent = address.Parent;

                if ( parent.Activity->ThreadSegment.Rva == address.Activity->ThreadSegment.Rva )
                {
                    return this.FindPreviousVisible( address.Parent.PreviousSibling );
                }
                else
                {
                    return ActivityAddress.Null;
                }

            }
            else
            {
                return base.FindLogicalPreviousSibling( address );
            }
        }

        protected override unsafe ActivityAddress FindNextVisible( ActivityAddress node )
        {
            if ( node.IsNull )
            {
                return ActivityAddress.Null;
            }
            else if ( node.Activity->ActivityKind == ActivityKind.Await )
            {
                // If this an Await, the awaited node is the first child.
                return node.FirstChild;
            }
            else
            {
                return base.FindNextVisible( node );
            }
        }
        
        protected override unsafe ActivityAddress FindPreviousVisible( ActivityAddress node )
        {
            if ( node.IsNull )
            {
                return ActivityAddress.Null;
            }
            else if ( node.Activity->ActivityKind == ActivityKind.Await )
            {
                // If this an Await, the awaited node is the first child.
                return node.FirstChild;
            }
            else
            {
                return base.FindPreviousVisible( node );
            }
        }

        protected override unsafe bool MoveNextCore()
        {
            if ( base.MoveNextCore() )
            {
                // If the current activity belongs to the current thread segment, we are done.
                // Otherwise, move to the next sibling of its logical parent.
                if ( this.IsCurrentThreadSegment() )
                {
                    return true;
                }
                else
                {
                    var parent = this.FindLogicalParent( this.Current );

                    if ( parent.IsNull )
                    {
                        throw new AssertionFailedException();
                    }

                    var parentActivity = parent.Activity;

                    if ( !parentActivity->NextSibling.IsNull )
                    {
                        this.Current = (ActivityAddress) parent.Page.GetRecordAddress<ActivityRecord>( parentActivity->NextSibling );
                        return true;
                    }
                }
            }

            // If there is a next thread segment, and no sibling, we have to
            // move to the first root activity of the next thread segment.
            if ( !this.currentThreadSegment->NextThreadSegment.IsNull )
            {
                this.CurrentDepth = 0;
                this.SetThreadSegment( this.currentThreadSegmentAddress.Page.GetRecordAddress<ThreadSegmentRecord>( this.currentThreadSegment->NextThreadSegment ) );
                return true;
            }

            return false;
                
        }

        public override void MoveTo( ActivityAddress gotoActivity )
        {
            this.SetThreadSegmentCore( gotoActivity.ThreadSegment );

            base.MoveTo( gotoActivity );

            // Base implementation change the extension state to the parent because it finds the
            // parent thread segment. This is now wrong, we have to get back to the thread segment
            // we originally wanted.
            this.SetThreadSegmentCore( gotoActivity.ThreadSegment );
        }

        protected override unsafe bool MovePreviousCore()
        {
            if ( base.MovePreviousCore() )
            {
                // If the current activity belongs to the current thread segment, we are done.
                // Otherwise, move to the last descendant of the first child of its logical parent.
                if ( this.IsCurrentThreadSegment() )
                {
                    return true;
                }
                else
                {
                    var parent = this.FindLogicalParent( this.Current );

                    if ( parent.IsNull )
                    {
                        throw new AssertionFailedException();
                    }

                    var parentActivity = parent.Activity;

                    this.MoveToPreviousDescendantCore( (ActivityAddress) parent.Page.GetRecordAddress<ActivityRecord>( parentActivity->FirstChild ) );

                    return true;
                }
            }

            // If there is a previous thread segment, we have to
            // move to the last descendant of the root activity of the previous thread segment.
            if ( !this.currentThreadSegment->PreviousThreadSegment.IsNull )
            {
                this.CurrentDepth = 0;
                this.SetThreadSegment( this.currentThreadSegmentAddress.Page.GetRecordAddress<ThreadSegmentRecord>( this.currentThreadSegment->PreviousThreadSegment ), true );
                return true;
            }

            return false;

        }
    }
}
