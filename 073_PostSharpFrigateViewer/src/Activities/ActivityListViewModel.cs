/*
 * Presents a tree of activities as a flat, read-only, virtual list, where each row is built on
 * demand from an ActivityVirtualEnumerator that a subclass supplies. A subclass must call
 * Initialize after construction, so that the shared scrolling enumerator and the root count exist
 * before any row is read. Row zero is held in its own field, and other rows are held in a
 * MemoryCache keyed by index. Expand, Collapse and FindActivity move or reshape the shared
 * enumerator and then drop both caches, so rows are rebuilt against the new layout. The count is
 * the root count plus the expand state's ExpandedChildrenCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.Enumerators.NodeMapping;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Navigation;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.Frigate.Viewer.Activities
{
    // Represents a (read-only) list of Activities.
    public abstract class ActivityListViewModel : IList<ActivityViewModel>, IList, IActivityVirtualExpandState, INodeMapper
    {
        private static readonly Logger logger = Logger.GetLogger( "Frigate", typeof(ActivityListViewModel) );

        public virtual string Description { get; protected set; }

        public virtual string Caption { get; protected set; }

        #region Navigation

        /// <summary>
        /// Reads from the scrolling enumerator, so it is only valid after Initialize has created
        /// that enumerator.
        /// </summary>
        protected virtual int GetRootsCount() => this.scrollingEnumerator.RootsCount;

        protected abstract ActivityVirtualEnumerator CreateEnumerator();

        #endregion

        #region List management with the root provider callback

        protected ActivityListViewModel( INavigationController navigationController )
        {
            this.NavigationController = navigationController;
            // The expand state receives this list itself when it is created.
            this.expandState = new ActivityVirtualExpandState( this );
        }

        /// <summary>
        /// The enumerator must be created before the root count is read, because the default
        /// GetRootsCount reads it. The root count is captured only here and is not refreshed by
        /// InvalidateCache.
        /// </summary>
        protected void Initialize()
        {

            this.scrollingEnumerator = this.CreateEnumerator();
            this.rootsCount = this.GetRootsCount();
        }

        protected void InvalidateCache()
        {
            // The keys are copied to a list first, so entries are not removed from the MemoryCache
            // while it is being enumerated.
            foreach ( string key in this.cache.Select( entry => entry.Key ).ToList() )
            {
                this.cache.Remove( key );
            }
            // Row zero lives outside the MemoryCache, so it has to be cleared separately.
            this.itemZero = null;
        }

        /// <summary>
        /// Reads the enumerator's current position, parent, index, depth and child count into a
        /// node. It picks the view model type in this order: an AsyncMethodSegment kind comes
        /// first, then any activity with a wait dependency, and then the overridable default.
        /// </summary>
        private ActivityViewModel CreateViewModelForCurrentNode( ActivityVirtualEnumerator enumerator )
        {
            var node = new ActivityNode(
                enumerator.Current, enumerator.Parent,
                enumerator.CurrentIndex, enumerator.CurrentDepth,
                enumerator.GetChildrenCount( enumerator.Current ) );

            switch ( enumerator.Current.ActivityKind )
            {
                case ActivityKind.AsyncMethodSegment:
                    return new AsyncMethodSegmentViewModel( this, ref node );

                default:
                    if ( !enumerator.Current.WaitDependencyExtension.IsNull )
                    {
                        return new WaitActivityViewModel( this, ref node );
                    }
                    else
                    {
                        return this.CreateDefaultNodeViewModel( ref node );
                    }
            }

        }

        /// <summary>
        /// Subclasses can override this to supply their own view model for ordinary activities.
        /// </summary>
        protected virtual ActivityViewModel CreateDefaultNodeViewModel( ref ActivityNode node )
        {
            return new ActivityViewModel( this, ref node );
        }


        public INavigationController NavigationController { get; }


       



        /// <summary>
        /// Uses a fresh enumerator, so iterating the list does not move the shared scrolling
        /// enumerator that the indexer and navigation rely on.
        /// </summary>
        public IEnumerator<ActivityViewModel> GetEnumerator()
        {
            ActivityVirtualEnumerator enumerator = this.CreateEnumerator();

            while ( enumerator.MoveNext() )
            {
                yield return this.CreateViewModelForCurrentNode( enumerator );
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// For example, 10 roots plus one expanded root that shows 3 children gives 13 rows.
        /// </summary>
        public int Count => this.rootsCount + this.expandState.ExpandedChildrenCount;

        public bool IsReadOnly => true;

        /// <summary>
        /// Returns the index stored on the item, without checking that the item belongs to this
        /// list.
        /// </summary>
        public int IndexOf( ActivityViewModel item ) => item.Index;

        private ActivityViewModel itemZero;
        /// <summary>
        /// This is an entry count. Once it is exceeded, Trim(20) asks MemoryCache to remove 20
        /// percent of its entries, so about 100 entries go at 501.
        /// </summary>
        private const int cacheCapacity = 500;
        private readonly ActivityVirtualExpandState expandState;
        private ActivityVirtualEnumerator scrollingEnumerator;
        private readonly MemoryCache cache = new MemoryCache( "ActivityListViewModel" );
        private int rootsCount;

        public ActivityViewModel this[int index]
        {
            get
            {
                if ( index == 0 )
                {
                    // Items zero is requested frequently because it contains the number of roots.
                    if (this.itemZero == null)
                    {
                        ActivityVirtualEnumerator enumerator = this.CreateEnumerator();
                        enumerator.MoveNext();
                        this.itemZero = this.CreateViewModelForCurrentNode( enumerator );
                    }
                    return this.itemZero;
                }

                // Otherwise, use the item cache.
                string key = index.ToString();
                // The cast of a missing key yields null, which counts as a cache miss.
                var item = (ActivityViewModel) this.cache[key];
                if ( item == null )
                {
                    item = this.GetItemCore( index );
                    this.cache[key] = item; 
                    if (this.cache.GetCount() > cacheCapacity)
                    {
                        this.cache.Trim(20);
                    }
                }
                return item;
            }

            set { throw new NotSupportedException(); }
        }

        private ActivityViewModel GetItemCore( int index )
        {
          

            // Moves the shared scrolling enumerator, so its position changes on every cache miss.
            if ( !this.scrollingEnumerator.MoveTo( index ) )
            {
                throw new ArgumentOutOfRangeException();
            }
            else
            {
                return this.CreateViewModelForCurrentNode( this.scrollingEnumerator );;
            }
        }

        void ICollection<ActivityViewModel>.Add( ActivityViewModel item )
        {
            throw new NotSupportedException();
        }

        void ICollection<ActivityViewModel>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<ActivityViewModel>.Contains( ActivityViewModel item )
        {
            throw new NotSupportedException();
        }

        void ICollection<ActivityViewModel>.CopyTo( ActivityViewModel[] array, int arrayIndex )
        {
            throw new NotSupportedException();
        }

        bool ICollection<ActivityViewModel>.Remove( ActivityViewModel item )
        {
            throw new NotSupportedException();
        }

        void IList<ActivityViewModel>.Insert( int index, ActivityViewModel item )
        {
            throw new NotSupportedException();
        }

        void IList<ActivityViewModel>.RemoveAt( int index )
        {
            throw new NotSupportedException();
        }

        #endregion

        public bool IsExpanded( ActivityModel node ) => this.expandState.IsExpanded( node );

        /// <summary>
        /// Returns the row index of the item's parent, or -1 for a root or when the parent is not
        /// found. The indexer call may itself move the enumerator, which is why MoveTo repositions
        /// it afterwards.
        /// </summary>
        public int FindParent( int index )
        {
            var item = this[index];
            if ( !this.scrollingEnumerator.MoveTo( item.Index ) )
            {
                return -1;
            }

            // Walk back to the row of the logical parent.
            var parent = this.scrollingEnumerator.Parent;
            // Scans backwards one row at a time until it reaches the row that holds the parent
            // activity.
            while ( !parent.IsNull && this.scrollingEnumerator.MovePrevious() )
            {
                if ( this.scrollingEnumerator.Current == parent )
                {
                    return this.scrollingEnumerator.CurrentIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first later row whose depth is smaller than the item's depth, or -1 at the
        /// end. For example, an item at depth 2 on row 5, followed by rows at depths 2, 3 and 1,
        /// gives 8.
        /// </summary>
        public int FindNextParent( int index )
        {
            var item = this[index];
            if ( !this.scrollingEnumerator.MoveTo( item.Index ) )
            {
                return -1;
            }

            // Walk forward to the first row that is no longer under the parent of the item.
            int depth = this.scrollingEnumerator.CurrentDepth;
            while ( this.scrollingEnumerator.MoveNext() )
            {
                if ( this.scrollingEnumerator.CurrentDepth < depth )
                {
                    return this.scrollingEnumerator.CurrentIndex;
                }
            }

            return -1;
        }

        public void Expand( ActivityViewModel activity )
        {
            logger.Write( LogLevel.Info, "Expanding node {Index}.", activity.Index );

            // Expanding shifts the index of every row below the node, so cached rows must be
            // discarded.
            this.scrollingEnumerator.Expand( activity.Node, activity.Index );

            this.InvalidateCache();
        }

        public int FindActivity( ActivityModel gotoActivity )
        {
            // Moving the enumerator onto the activity can change which rows are cached, so the
            // caches are dropped. The index where the enumerator ended up is returned.
            this.scrollingEnumerator.MoveTo( gotoActivity );

            this.InvalidateCache();

            return this.scrollingEnumerator.CurrentIndex;
        }

        public void Collapse( ActivityViewModel activity )
        {
            // Returning early on a node that is already collapsed also keeps the caches from being
            // invalidated.
            if ( !this.IsExpanded( activity.Node ) )
            {
                return;
            }

            logger.Write( LogLevel.Info, "Collapsing node {Index}.", activity.Index );

            this.scrollingEnumerator.Collapse( activity.Node, activity.Index );

            this.InvalidateCache();
        }

        /// <summary>
        /// These explicit implementations forward the expand state interface to the private expand
        /// state.
        /// </summary>
        int? IActivityVirtualExpandState.Expand( ActivityModel activity, ActivityModel parent, int childrenCount )
            => this.expandState.Expand( activity, parent, childrenCount );

        int? IActivityVirtualExpandState.Collapse( ActivityModel activity ) => this.expandState.Collapse( activity );

        void IActivityVirtualExpandState.Clear() => this.expandState.Clear();

        /// <summary>
        /// Both mappings return the node unchanged by default. Subclasses can override them to
        /// translate between logical and physical nodes.
        /// </summary>
        protected virtual ActivityModel GetLogicalNode( ActivityModel node ) => node;

        protected virtual ActivityModel GetPhysicalNode( ActivityModel node ) => node;

        ActivityModel INodeMapper.GetLogicalNode( ActivityModel node ) => this.GetLogicalNode( node );

        ActivityModel INodeMapper.GetPhysicalNode( ActivityModel node ) => this.GetPhysicalNode( node );


        #region MyRegion

        void ICollection.CopyTo( Array array, int index )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the list itself as the lock object. IsSynchronized is false, so callers must
        /// lock on it themselves.
        /// </summary>
        object ICollection.SyncRoot => this;

        bool ICollection.IsSynchronized => false;

        int IList.Add( object value )
        {
            throw new NotSupportedException();
        }

        bool IList.Contains( object value )
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A value that is not an ActivityViewModel throws InvalidCastException.
        /// </summary>
        int IList.IndexOf( object value ) => this.IndexOf( (ActivityViewModel) value );


        void IList.Insert( int index, object value )
        {
            throw new NotSupportedException();
        }

        void IList.Remove( object value )
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt( int index )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The getter goes through the typed indexer, so non-generic callers share the same caches.
        /// </summary>
        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        bool IList.IsFixedSize => false;

        #endregion
    }
}
