/*
 * Presents a tree of activities as a flat, scrollable list in display order, where a node's
 * children are listed only when ExpandState reports it expanded. It tracks the position as
 * Current, a row number (CurrentIndex) and a nesting level (CurrentDepth). Forward steps go to a
 * node's first visible child, else its next sibling, else they climb to an ancestor's sibling.
 * Backward steps go to the deepest expanded last descendant of the previous sibling, else to the
 * parent. Derived classes decide which nodes are hidden and where climbing stops; the Find helpers
 * replace a hidden node with its children so that hidden nodes never become rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.Frigate.Viewer.Activities
{
    public abstract class ActivityVirtualEnumerator : IEnumerator<ActivityAddress>
    {
        static readonly Logger logger = Logger.GetLogger( "Frigate" );
        /// <summary>
        /// Row number of Current in the flat list; -1 means positioned on the starting node before
        /// any row has been produced.
        /// </summary>
        public int CurrentIndex { get; protected internal set; } = -1;

        protected ActivityVirtualEnumerator( IActivityVirtualExpandState expandState )
        {
            this.ExpandState = expandState;
        }

        public IActivityVirtualExpandState ExpandState { get; }

        /// <summary>
        /// Incremented on each step down to a child and decremented on each step up to a parent, so
        /// it follows the nesting of Current.
        /// </summary>
        public int CurrentDepth { get; protected set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Advances one row. Landing on a hidden node is treated as a broken invariant, because the
        /// Find helpers are expected to have skipped it.
        /// </summary>
        public bool MoveNext()
        {
            if ( this.MoveNextCore() )
            {
                if ( this.IsHidden( this.Current ) )
                {
                    throw new AssertionFailedException();
                }
                else
                {
                    this.CurrentIndex++;
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Hook that lets a derived class stop upward climbing at a boundary; when it returns
        /// false, both directions report the end of the list.
        /// </summary>
        protected virtual bool CanMoveToParent( ActivityAddress node )
        {
            return true;
        }

        /// <summary>
        /// Requires a non-null Current; Reset leaves it null, so something must position it before
        /// the base implementation runs.
        /// </summary>
        protected virtual bool MoveNextCore()
        {
            ActivityAddress current = this.Current;

            if ( current.IsNull )
            {
                throw new AssertionFailedException();
            }

            // The first call leaves Current unchanged, so the starting node itself becomes row 0.
            if ( this.CurrentIndex == -1 )
            {
                // The current node is the root. The first child may be hidden.
                return true;
            }

            ActivityAddress logicalFirstChild = this.FindLogicalFirstChild( this.Current );

            // A collapsed node, or a Batch node, is treated as a leaf here and its children are
            // not visited.
            if ( !logicalFirstChild.IsNull && this.ExpandState.IsExpanded( this.Current ) )
            {
                this.CurrentDepth++;
                this.Current = logicalFirstChild;
                return true;
            }

            ActivityAddress node = this.Current;

            // Climbs until an ancestor has a next sibling. For example, with A expanded, its only
            // child B and A's sibling C, leaving B finds no sibling, climbs to A with depth
            // reduced by one, and lands on C.
            while ( true )
            {
                // NOTE: FindNextSibling may return a spurious parent,
                // but we assume its FirstChild has already been displayed,
                // so we continue at this node.
                ActivityAddress sibling = this.FindLogicalNextSibling( node );

                if ( !sibling.IsNull )
                {
                    this.Current = sibling;
                    break;
                }

                ActivityAddress parent = this.FindLogicalParent( node );

                if ( !parent.IsNull && this.CanMoveToParent( node ) )
                {
                    this.CurrentDepth--;
                    node = parent;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        public bool MovePrevious()
        {
            if ( this.MovePreviousCore() )
            {
                if ( this.IsHidden( this.Current ) )
                {
                    throw new AssertionFailedException();
                }
                else
                {
                    this.CurrentIndex--;
                    return true;
                }
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Stops at row 0 or lower, so the first row can never be left backwards.
        /// </summary>
        protected virtual bool MovePreviousCore()
        {
            if ( this.CurrentIndex <= 0 )
            {
                return false;
            }

            ActivityAddress logicalPreviousSibling = this.FindLogicalPreviousSibling( this.Current );

            if ( !logicalPreviousSibling.IsNull )
            {
                // The row just above Current is the last visible descendant of the previous
                // sibling, not the sibling itself, whenever that sibling is expanded.
                this.MoveToPreviousDescendantCore( logicalPreviousSibling );
                return true;
            }

            ActivityAddress logicalParent = this.FindLogicalParent( this.Current );

            if ( !logicalParent.IsNull && this.CanMoveToParent( this.Current ) )
            {
                this.CurrentDepth--;
                this.Current = logicalParent;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Descends through last children while each node is expanded, adding one to depth per
        /// level, and makes the deepest node reached Current.
        /// </summary>
        protected void MoveToPreviousDescendantCore( ActivityAddress node )
        {
            while ( this.ExpandState.IsExpanded( node ) )
            {
                ActivityAddress lastChild = this.FindLogicalLastChild( node );

                if ( lastChild.IsNull )
                {
                    break;
                }

                node = lastChild;
                this.CurrentDepth++;
            }

            this.Current = node;
        }

        public virtual void Reset()
        {
            this.Current = ActivityAddress.Null;
            this.CurrentIndex = -1;
            this.CurrentDepth = 0;
        }

        public ActivityAddress Current { get; protected set; }

        public ActivityAddress Parent
        {
            get { return this.FindLogicalParent( this.Current ); }
        }

        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        /// <summary>
        /// Seeks by stepping one row at a time. If the target is nearer to the start than to the
        /// current row, it restarts from the beginning; for example, going from row 50 to row 10
        /// gives distance 40, which is more than 10, so it resets and steps forward 11 times from
        /// -1.
        /// </summary>
        public bool MoveTo( int index )
        {
            int distance = Math.Abs( index - this.CurrentIndex );

            if ( distance == 0 )
            {
                return true;
            }

            if ( index < distance )
            {
                distance = index;
                this.Reset();
            }

            // Long seeks cost one step per row, so they are logged as a warning.
            if ( distance > 100 )
            {
                logger.Write( LogLevel.Warning, "Using MoveTo with a large distance: {Distance}.", distance );
            }

            if ( index > this.CurrentIndex )
            {
                while ( index > this.CurrentIndex )
                {
                    if ( !this.MoveNext() )
                        return false;
                }
            }
            else if ( index < this.CurrentIndex )
            {
                while ( index < this.CurrentIndex )
                {
                    if ( !this.MovePrevious() )
                        return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            return string.Format( "{{{0} Index={1}, Rva={2}}}", this.GetType().Name, this.CurrentIndex, this.Current.Address.Rva.ToString( "X" ) );
        }

        /// <summary>
        /// A parent precedes all its descendants in display order, so stepping backwards until
        /// Current equals the parent reaches it.
        /// </summary>
        public bool MoveToParent()
        {
            ActivityAddress logicalParent = this.FindLogicalParent( this.Current );

            if ( logicalParent.IsNull )
            {
                return false;
            }

            while ( this.Current != logicalParent )
            {
                if ( !this.MovePrevious() )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Steps forward until Current reaches the next logical sibling of Current's parent; this
        /// fails if that node is never reached, for example when the walk ends first.
        /// </summary>
        public bool MoveToNextParent()
        {
            ActivityAddress parent = this.FindLogicalParent( this.Current );

            if ( parent.IsNull )
            {
                return false;
            }

            ActivityAddress nextParent  = this.FindLogicalNextSibling( parent );

            if ( nextParent.IsNull )
            {
                return false;
            }

            while ( this.Current != nextParent )
            {
                if ( !this.MoveNext() )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Skips only one hidden level: the grandparent is returned without checking whether it is
        /// hidden too.
        /// </summary>
        protected virtual ActivityAddress FindLogicalParent( ActivityAddress address )
        {
            ActivityAddress parent = address.Parent;

            if ( parent.IsNull )
            {
                return ActivityAddress.Null;
            }

            if ( this.IsHidden( parent ) )
            {
                // A hidden parent has no display mode items.

                return parent.Parent;
            }
            else
            {
                return parent;
            }
        }


        protected virtual bool IsHidden( ActivityAddress node )
        {
            return false;
        }

        /// <summary>
        /// Dereferences the raw activity record; Batch activities report no children, so they
        /// always show as leaves.
        /// </summary>
        protected virtual unsafe ActivityAddress FindLogicalFirstChild( ActivityAddress node )
        {
            if ( node.Activity->ExecutionMode == ActivityExecutionMode.Batch )
            {
                return ActivityAddress.Null;
            }

            return this.FindNextVisible( node.FirstChild );
        }

        protected virtual unsafe ActivityAddress FindLogicalLastChild( ActivityAddress address )
        {
            if ( address.Activity->ExecutionMode == ActivityExecutionMode.Batch )
            {
                return ActivityAddress.Null;
            }

            return this.FindPreviousVisible( address.LastChild );
        }

        /// <summary>
        /// When the node is the last child of a hidden parent, the children of that parent's next
        /// sibling continue the same visible sibling run, starting from its first child.
        /// </summary>
        protected virtual ActivityAddress FindLogicalNextSibling( ActivityAddress address )
        {
            ActivityAddress sibling = address.NextSibling;

            if (!sibling.IsNull)
            {
                return this.FindNextVisible( sibling );
            }

            // 'address' has no sibling, and is likely a hidden node.

            ActivityAddress parent = address.Parent;

            if (parent.IsNull || !this.IsHidden( parent ))
            {
                return ActivityAddress.Null;
            }

            // ReSharper disable once PossibleNullReferenceException
            ActivityAddress logicalParentNextSibling = parent.NextSibling;

            if (logicalParentNextSibling.IsNull)
            {
                return ActivityAddress.Null;
            }

            return this.FindNextVisible( logicalParentNextSibling.FirstChild );
        }

        /// <summary>
        /// A hidden node is replaced by its first child, which may itself be null; that child is
        /// not checked again.
        /// </summary>
        protected virtual ActivityAddress FindNextVisible( ActivityAddress node )
        {
            if ( node.IsNull )
            {
                return ActivityAddress.Null;
            }
            else if ( this.IsHidden( node ) )
            {
                return node.FirstChild;
            }
            else
            {
                return node;
            }
        }

        protected virtual ActivityAddress FindPreviousVisible( ActivityAddress node )
        {
            if ( node.IsNull )
            {
                return ActivityAddress.Null;
            }
            else if ( this.IsHidden( node ) )
            {
                return node.LastChild;
            }
            else
            {
                return node;
            }
        }
        
        /// <summary>
        /// Mirror of FindLogicalNextSibling: from the first child of a hidden parent, it continues
        /// with the last child of the parent's previous sibling.
        /// </summary>
        protected virtual ActivityAddress FindLogicalPreviousSibling( ActivityAddress address )
        {
            ActivityAddress sibling = address.PreviousSibling;

            if ( !sibling.IsNull )
            {
                return this.FindPreviousVisible( sibling );
            }

            // 'address' has no sibling, and is likely a hidden node.

            ActivityAddress parent = address.Parent;

            if ( parent.IsNull || !this.IsHidden( parent ) )
            {
                return ActivityAddress.Null;
            }

            ActivityAddress logicalParentPreviousSibling = parent.PreviousSibling;

            if ( logicalParentPreviousSibling.IsNull )
            {
                return ActivityAddress.Null;
            }

            return this.FindPreviousVisible( logicalParentPreviousSibling.LastChild );
        }

        /// <summary>
        /// Jumps straight to an activity and rebuilds the row number and depth that stepping would
        /// have produced.
        /// </summary>
        public virtual void MoveTo( ActivityAddress gotoActivity )
        {
            if ( this.IsHidden( gotoActivity ) )
            {
                throw new AssertionFailedException();
            }

            this.Current = gotoActivity;

            int count = 0;
            int depth = 0;


            {
                ActivityAddress node = gotoActivity;
                // Every logical ancestor is expanded so that the target becomes a visible row, and
                // each level climbed adds one to the depth.
                while (!this.FindLogicalParent(node).IsNull)
                {
                    ExpandState.Expand(int.MaxValue, node, this.FindLogicalParent(node));
                    node = FindLogicalParent(node);
                    depth++;
                }
            }

            this.CurrentDepth = depth;
            // CurrentIndex is set to the maximum so that the row-0 guard in MovePreviousCore does
            // not stop the backward walk. MovePreviousCore never changes CurrentIndex, so the
            // value stays there while counting.
            this.CurrentIndex = int.MaxValue;

            // Counts backward steps until no earlier row exists; that count is the target's row
            // number. The walk moves Current, so the target and depth are restored afterwards.
            while ( this.MovePreviousCore() )
            {
                count++;
            }

            this.Current = gotoActivity;
            this.CurrentDepth = depth;
            this.CurrentIndex = count;
        }
    }
}
