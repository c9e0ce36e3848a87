/*
 * Enumerates rows across several root trees taken from an index. Each index entry's activity
 * becomes the current root, and the base enumerator walks inside that tree. When the walk runs off
 * the end or the start of one tree, the cursor moves to the next or previous entry.
 */
using System.Linq;
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Enumerators
{
    public class IndexedActivityVirtualEnumerator : BaseLogicalActivityVirtualEnumerator
    {
        private readonly IndexModel index;
        private IndexEntryModel currentEntry;

        public override int RootsCount => this.index.Count;

        public IndexedActivityVirtualEnumerator( IActivityVirtualExpandState expandState, IndexModel index )
            : base( expandState )
        {
            this.index = index;
        }

        public override void Reset()
        {
            base.Reset();
            // Clearing the entry lets the walk start over from the index's first entry.
            this.currentEntry = default(IndexEntryModel);
        }

        protected override bool MoveToFirst()
        {
            return this.SetCurrentIndexEntry( this.index.First() );
        }

        private bool SetCurrentIndexEntry( IndexEntryModel entry )
        {
            this.currentEntry = entry;

            // A Null entry ends the enumeration with false, though currentEntry still holds it.
            if ( this.currentEntry.IsNull )
            {
                return false;
            }

            this.CurrentRootLogicalActivity = this.currentEntry.Activity;
            SetCurrentPhysicalActivity(this.CurrentRootLogicalActivity);

            return true;
        }

        protected override bool MoveNextCore()
        {
            if ( base.MoveNextCore() )
            {
                return true;
            }
            else
            {
                // The current tree is used up, so the root of the next index entry becomes the
                // next row.
                return this.SetCurrentIndexEntry( this.currentEntry.Next );
            }
        }

        protected override bool MovePreviousCore()
        {
            // The base returns false at a root of its tree, or at row 0.
            if ( base.MovePreviousCore() )
            {
                return true;
            }
            else if ( this.SetCurrentIndexEntry( this.currentEntry.Previous ) )
            {
                // The row above a root is the last visible descendant of the previous root.
                this.MoveToPreviousDescendantCore( this.Current );
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
