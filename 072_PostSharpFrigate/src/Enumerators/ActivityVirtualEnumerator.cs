/*
 * Walks a tree of activities as a flat list of visible rows, depth-first, going into an activity's
 * children only when the shared expand state marks it as expanded. Activities that a subclass
 * declares hidden are skipped, and their children take their place. MoveNext and MovePrevious call
 * the Core methods, which move Current and CurrentDepth; the public methods then keep CurrentIndex
 * as the row number. Expand and Collapse change the expand state and shift CurrentIndex so it
 * still names the same row. Subclasses supply the first root through MoveToFirst and the root
 * count through RootsCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Frigate.Enumerators.NodeMapping;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.Frigate.Enumerators
{
    public abstract class ActivityVirtualEnumerator : IEnumerator<ActivityModel>, ICloneable, ILogicalActivityFinder
    {
        private static readonly Logger logger = Logger.GetLogger( "Frigate", typeof(ActivityVirtualEnumerator) );

        /// <summary>
        /// Clones share this object, because MemberwiseClone copies the reference, so
        /// MoveTo(ActivityModel) and ClearExpandState clear it for every enumerator that holds it.
        /// </summary>
        private readonly IActivityVirtualExpandState expandState;
        /// <summary>
        /// -1 means before the first row, and MoveNextCore reads it as the signal to call
        /// MoveToFirst.
        /// </summary>
        public int CurrentIndex { get; protected set; } = -1;
        protected ActivityVirtualEnumerator( IActivityVirtualExpandState expandState )
        {
            this.expandState = expandState;
        }

        public int CurrentDepth { get; protected set; }
        public ActivityModel Current { get; protected set; }
        public ActivityModel Parent => this.FindLogicalParent( this.Current );

        public abstract int RootsCount { get; }

        object IEnumerator.Current => this.Current;

        public virtual int GetChildrenCount( ActivityModel activity )
        {
            return activity.ChildCount;
        }

        public void Dispose()
        {
        }

        protected abstract bool MoveToFirst();

        public virtual void Reset()
        {
            // Returns to the before-first position, so the next MoveNext starts again at
            // MoveToFirst.
            this.Current = ActivityModel.Null;
            this.CurrentIndex = -1;
            this.CurrentDepth = 0;
        }

        public void ClearExpandState()
        {
            this.expandState.Clear();
        }


        public bool MoveNext()
        {
            if ( this.MoveNextCore() )
            {
                // The Core methods must land only on a visible, non-null activity; any other
                // result would break the row numbering, so it throws rather than count the row.
                if ( this.Current.IsNull || this.IsHidden( this.Current ) )
                {
                    throw new InvalidOperationException();
                }

                // CurrentIndex changes only after a successful move.
                this.CurrentIndex++;
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool MovePrevious()
        {
            if ( this.MovePreviousCore() )
            {
                if ( this.Current.IsNull || this.IsHidden( this.Current ) )
                {
                    throw new InvalidOperationException();
                }

                this.CurrentIndex--;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void MoveTo( ActivityModel gotoActivity )
        {
            // Clearing all expansions first means only the target's ancestor chain is open
            // afterwards, so the measured row index depends on nothing else.
            this.expandState.Clear();
            if ( this.IsHidden( gotoActivity ) )
            {
                throw new InvalidOperationException();
            }

            this.Current = gotoActivity;

            int distance = 0;
            int depth = 0;
            // Opens each logical ancestor up to the root and counts them, which gives the target's
            // depth. Passing index MaxValue keeps Expand from shifting CurrentIndex.
            for ( ActivityModel ancestor = this.FindLogicalParent( gotoActivity ); !ancestor.IsNull; ancestor = this.FindLogicalParent( ancestor ) )
            {
                this.Expand( ancestor, Int32.MaxValue, useLogicalParent: true );
                depth++;
            }

            this.CurrentDepth = depth;
            // The Core methods never change CurrentIndex, so MaxValue keeps MovePreviousCore past
            // its CurrentIndex <= 0 guard for the whole backward walk.
            this.CurrentIndex = Int32.MaxValue;

            // Steps back one row at a time until no row is above, and the step count becomes the
            // target's row index. For example, a target that is the second child of the first root
            // is two steps from that root, so it gets index 2.
            while ( this.MovePreviousCore() )
            {
                distance++;
            }

            // The walk moved Current and CurrentDepth, so both are set back to the target.
            this.Current = gotoActivity;
            this.CurrentDepth = depth;
            this.CurrentIndex = distance;
        }

        public bool MoveTo( int index )
        {
            var distance = Math.Abs( index - this.CurrentIndex );

            if ( distance == 0 )
            {
                return true;
            }

            // If the target is nearer to row 0 than to the current row, it resets and walks
            // forward from the start instead. Example: at row 50 asking for row 5, distance 45
            // exceeds 5, so it resets to -1 and takes six MoveNext steps.
            if ( index < distance )
            {
                distance = index;
                this.Reset();
            }

            // Each step is a tree move, so a long jump is logged as a warning.
            if ( distance > 100 )
            {
                logger.Write( LogLevel.Warning, "Using MoveTo with a large distance: {Distance}.", distance );
            }

            if ( index > this.CurrentIndex )
            {
                while ( index > this.CurrentIndex )
                {
                    if ( !this.MoveNext() )
                    {
                        return false;
                    }
                }
            }
            else if ( index < this.CurrentIndex )
            {
                while ( index < this.CurrentIndex )
                {
                    if ( !this.MovePrevious() )
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Expands an activity.
        /// </summary>
        /// <param name="activity">Activity to expand.</param>
        /// <param name="index">The <see cref="CurrentIndex"/> before calling the current method.</param>
        /// <param name="useLogicalParent">Indicates if it should use the logical parent.</param>
        public int? Expand( ActivityModel activity, int index = Int32.MaxValue, bool useLogicalParent = true)
        {
            // The parent decides where the new node sits in the expand state's tree of expanded
            // nodes. By default this is the logical parent, which skips hidden ancestors.
            var parent = useLogicalParent ? FindLogicalParent(activity) : activity.Parent;
            var childrenExpandedCount = this.expandState.Expand( activity, parent, this.GetChildrenCount( activity ) );

            // Rows after the expanded one move down by its children count. Example: expanding row
            // 3 with 4 children while the cursor is on row 7 moves the cursor to row 11, while a
            // cursor on row 3 or above stays. A null count leaves the index alone.
            if ( childrenExpandedCount.HasValue && this.CurrentIndex > index )
            {
                this.CurrentIndex += childrenExpandedCount.Value;
            }

            return childrenExpandedCount;
        }

        public int? Collapse( ActivityModel activity, int index )
        {
            var childrenCollapsedCount = this.expandState.Collapse( activity );
            // Only a cursor below the collapsed row is affected. Example: collapsing row 3 hides 5
            // rows (4 to 8). A cursor on row 6 was among them and is moved to row 3 itself, while
            // a cursor on row 10 moves up to row 5.
            if ( childrenCollapsedCount.HasValue && this.CurrentIndex > index )
            {
                logger.Write( LogLevel.Debug, "Collapsing item {Index}.", index );
                if ( this.CurrentIndex <= index + childrenCollapsedCount.Value )
                {
                    this.MoveTo( index );
                }
                else
                {
                    this.CurrentIndex -= childrenCollapsedCount.Value;
                }
            }
            return childrenCollapsedCount;
        }

        public override string ToString()
        {
            return $"{{{this.GetType().Name} Index={this.CurrentIndex}, Rva={this.Current.Address.Rva:X}}}";
        }

        /// <summary>
        /// Takes one step in preorder: into the first visible child when Current is expanded,
        /// otherwise to the next logical sibling of Current or of the nearest ancestor that has
        /// one.
        /// </summary>
        protected virtual bool MoveNextCore()
        {
            if ( this.CurrentIndex == -1 )
            {
                return this.MoveToFirst();
            }
            else
            {
                var firstChild = this.FindFirstLogicalChild( this.Current );
                if ( !firstChild.IsNull && this.expandState.IsExpanded( this.Current ) )
                {
                    this.CurrentDepth++;
                    this.Current = firstChild;
                    return true;
                }
                else
                {
                    // Climbs one logical level per iteration and lowers CurrentDepth each time,
                    // until an ancestor has a next sibling. Example: leaving a last child at depth
                    // 2, whose parent is also a last child, for the grandparent's next sibling
                    // brings depth to 0. A root with no next sibling ends the walk with false.
                    for ( var activity = this.Current; ; )
                    {
                        var nextSibling = this.FindNextLogicalSibling( activity );

                        if ( !nextSibling.IsNull )
                        {
                            this.Current = nextSibling;
                            return true;
                        }
                        else
                        {
                            var parent = this.FindLogicalParent( activity );

                            if ( parent.IsNull )
                            {
                                return false;
                            }
                            else
                            {
                                this.CurrentDepth--;
                                activity = parent;
                            }
                        }
                    }
                }
            }
        }

        protected virtual bool MovePreviousCore()
        {
            if ( this.CurrentIndex <= 0 )
            {
                // Note that we return false. We will not go down to the first root.
                return false;
            }
            // Mirrors MoveNextCore: the previous row is the deepest visible last descendant of the
            // previous sibling, or else the logical parent.
            var prevSibling = this.FindPreviousLogicalSibling( this.Current );
            if ( !prevSibling.IsNull )
            {
                this.MoveToPreviousDescendantCore( prevSibling );
                return true;
            }
            else
            {
                var parent = this.FindLogicalParent( this.Current );
                if ( !parent.IsNull )
                {
                    this.CurrentDepth--;
                    this.Current = parent;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is the symmetric of <see cref="MoveNextCore" />. This methods assumes that the argument is visible.
        /// </summary>
        /// <param name="activity"></param>
        protected void MoveToPreviousDescendantCore( ActivityModel activity )
        {
            // Goes down through the last children of expanded activities, raising CurrentDepth at
            // each level, so it stops at the bottom-most visible row of the subtree. An expanded
            // activity with no visible child ends the descent there.
            while ( this.expandState.IsExpanded( activity ) )
            {
                var lastChild = this.FindLastLogicalChild( activity );
                if ( lastChild.IsNull )
                {
                    break;
                }
                activity = lastChild;
                this.CurrentDepth++;
            }
            this.Current = activity;
        }

        /// <summary>
        /// Climbs past hidden parents recursively, so a hidden activity's children appear as
        /// children of the nearest visible ancestor, or as roots when there is none.
        /// </summary>
        public virtual ActivityModel FindLogicalParent( ActivityModel activity )
        {
            if ( activity.IsNull )
            {
                return ActivityModel.Null;
            }

            var parent = activity.Parent;
            if ( parent.IsNull )
            {
                return ActivityModel.Null;
            }

            if ( this.IsHidden( parent ) )
            {
                return this.FindLogicalParent( parent );
            }

            return parent;
        }

        /// <summary>
        /// By default every activity is shown. Subclasses override this to hide some, and every
        /// Find method then steps through the hidden ones.
        /// </summary>
        protected virtual bool IsHidden( ActivityModel activity )
        {
            return false;
        }

        public virtual ActivityModel FindFirstLogicalChild( ActivityModel activity )
        {
            return this.FindNextVisible( activity.FirstChild );
        }

        public virtual ActivityModel FindLastLogicalChild( ActivityModel activity )
        {
            return this.FindPreviousVisible( activity.LastChild );
        }

        /// <summary>
        /// A hidden activity is replaced by its first child, recursively. A hidden activity with no
        /// children yields Null.
        /// </summary>
        protected virtual ActivityModel FindNextVisible( ActivityModel activity )
        {
            if ( activity.IsNull )
            {
                return ActivityModel.Null;
            }
            else if ( this.IsHidden( activity ) )
            {
                return this.FindNextVisible( activity.FirstChild );
            }
            else
            {
                return activity;
            }
        }

        protected virtual ActivityModel FindPreviousVisible( ActivityModel activity )
        {
            if ( activity.IsNull )
            {
                return ActivityModel.Null;
            }
            else if ( this.IsHidden( activity ) )
            {
                return this.FindPreviousVisible( activity.LastChild );
            }
            else
            {
                return activity;
            }
        }

        /// <summary>
        /// When the siblings run out under a hidden parent, the list continues with the first child
        /// of that parent's next sibling, so the children of adjacent hidden siblings read as one
        /// sibling list. Under a visible parent, or at a root, Null ends the list.
        /// </summary>
        public virtual ActivityModel FindNextLogicalSibling( ActivityModel activity )
        {
            var sibling = activity.NextSibling;

            if ( !sibling.IsNull )
            {
                return this.FindNextVisible( sibling );
            }

            var parent = activity.Parent;

            if ( parent.IsNull || !this.IsHidden( parent ) )
            {
                return ActivityModel.Null;
            }

            var nextFirstSibling = parent.NextSibling;
            if ( nextFirstSibling.IsNull )
            {
                return ActivityModel.Null;
            }

            return this.FindNextVisible( nextFirstSibling.FirstChild );
        }

        /// <summary>
        /// Mirror of FindNextLogicalSibling, using the last child of the hidden parent's previous
        /// sibling.
        /// </summary>
        public virtual ActivityModel FindPreviousLogicalSibling( ActivityModel activity )
        {
            var sibling = activity.PreviousSibling;

            if ( !sibling.IsNull )
            {
                return this.FindPreviousVisible( sibling );
            }

            var parent = activity.Parent;

            if ( parent.IsNull || !this.IsHidden( parent ) )
            {
                return ActivityModel.Null;
            }

            var prevLastSibling = parent.PreviousSibling;
            if ( prevLastSibling.IsNull )
            {
                return ActivityModel.Null;
            }

            return this.FindPreviousVisible( prevLastSibling.LastChild );
        }

        /// <summary>
        /// Makes a shallow copy: the position fields are independent, but the expand state object
        /// stays shared with the original.
        /// </summary>
        public virtual ActivityVirtualEnumerator Clone()
        {
            return (ActivityVirtualEnumerator) this.MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }
    }
}
