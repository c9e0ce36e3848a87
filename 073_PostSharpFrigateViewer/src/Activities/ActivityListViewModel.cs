using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Caching;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Framework;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.Frigate.Viewer.Activities
{
    // Represents a (read-only) list of Activities.
    public abstract class ActivityListViewModel : IList<ActivityViewModel>, IList, IActivityVirtualExpandState
    {
        private static readonly Logger logger = Logger.GetLogger( "Frigate" );

        public abstract string Description { get; }

        public abstract string Caption { get; }

        #region Navigation

        protected abstract int GetRootsCount();

        protected abstract ActivityVirtualEnumerator CreateEnumerator();

        #endregion

        #region List management with the root provider callback

        protected ActivityListViewModel( ITabFactory tabFactory )
        {
            this.TabFactory = tabFactory;
        }

        protected void Initialize()
        {

            this.scrollingEnumerator = this.CreateEnumerator();
            this.rootsCount = this.GetRootsCount();
        }

        protected void InvalidateCache()
        {
            this.cache.Trim( 100 );
            this.itemZero = null;
        }

        private unsafe ActivityViewModel CreateViewModelForCurrentNode( ActivityVirtualEnumerator enumerator )
        {
            var node = new ActivityNode(
                enumerator.Current, enumerator.Parent,
                enumerator.CurrentIndex, enumerator.CurrentDepth,
                this.GetChildrenCount( enumerator.Current ) );

            switch ( enumerator.Current.Activity->ActivityKind )
            {
                case ActivityKind.AsyncMethodInstance:
                    return new AsyncMethodSegmentViewModel( this, ref node );

                case ActivityKind.AwaitMarker:
                    return this.CreateAwaitNodeViewModel( ref node );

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

        protected abstract ActivityViewModel CreateAwaitNodeViewModel( ref ActivityNode node );

        protected virtual ActivityViewModel CreateDefaultNodeViewModel( ref ActivityNode node )
        {
            return new ActivityViewModel( this, ref node );
        }


        public ITabFactory TabFactory { get; }


       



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

        public int Count => this.rootsCount + this.expandedChildrenCount;

        public bool IsReadOnly => true;

        public int IndexOf( ActivityViewModel item ) => item.Index;

        private ActivityViewModel itemZero;
        private const int cacheCapacity = 500;
        private readonly Dictionary<ActivityAddress, ExpandedNode> expandedNodes = new Dictionary<ActivityAddress, ExpandedNode>();
        private ActivityVirtualEnumerator scrollingEnumerator;
        private readonly MemoryCache cache = new MemoryCache( "ActivityListViewModel" );
        private int rootsCount;
        private int expandedChildrenCount;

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

        public bool IsExpanded( ActivityAddress node ) => this.expandedNodes.ContainsKey( node );

        public int FindParent( int index )
        {
            var item = this[index];
            if ( !this.scrollingEnumerator.MoveTo( item.Index ) )
            {
                return -1;
            }

            if ( !this.scrollingEnumerator.MoveToParent())
            {
                return -1;
            }

            return this.scrollingEnumerator.CurrentIndex;
        }

        public int FindNextParent( int index )
        {
            var item = this[index];
            if ( !this.scrollingEnumerator.MoveTo( item.Index ) )
            {
                return -1;
            }

            if ( !this.scrollingEnumerator.MoveToNextParent() )
            {
                return -1;
            }

            return this.scrollingEnumerator.CurrentIndex;
        }

     
        protected virtual unsafe int GetChildrenCount( ActivityAddress node )
        {
            if ( node.Activity->ExecutionMode == ActivityExecutionMode.AsyncOnly )
            {
                return 0;
            }


            int logicalChildrenCount = node.Activity->LogicalChildrenCount;
            if ( logicalChildrenCount == 0 )
            {
                return node.Activity->ChildrenCount;
            }
            else
            {
                return logicalChildrenCount;
            }
        }

        public void Expand( ActivityViewModel activity )
        {
            logger.Write( LogLevel.Info, "Expanding node {Index}.", activity.Index );

            this.Expand( activity.Index, activity.Node, activity.ParentNode );
        }

        private class ExpandedNode
        {
            public ExpandedNode Parent { get; }

            public ActivityAddress Node { get; }

            public int ChildrenCount { get; }

            public Dictionary<ActivityAddress, ExpandedNode> ExpandedChildren { get; } = new Dictionary<ActivityAddress, ExpandedNode>();

            public ExpandedNode( ActivityAddress node, int childrenCount, ExpandedNode parent )
            {
                this.ChildrenCount = childrenCount;
                this.Parent = parent;
                this.Node = node;
            }
        }

        public void Expand( int index, ActivityAddress activity, ActivityAddress parent )
        {
            if ( this.IsExpanded( activity ) )
            {
                return;
            }

            int childrenCount = this.GetChildrenCount( activity );


            this.expandedChildrenCount += childrenCount;

            ExpandedNode parentExpanedNode = null;
            if ( !parent.IsNull )
            {
                this.expandedNodes.TryGetValue( parent, out parentExpanedNode );
            }

            var expandedNode = new ExpandedNode( activity, childrenCount, parentExpanedNode );

            this.expandedNodes.Add( activity, expandedNode );
            if ( parentExpanedNode != null )
            {
                parentExpanedNode.ExpandedChildren.Add( activity, expandedNode );
            }

            if ( this.scrollingEnumerator.CurrentIndex > index )
            {
                this.scrollingEnumerator.CurrentIndex += childrenCount;
            }

            this.InvalidateCache();

        }


        public int FindActivity( ActivityAddress gotoActivity )
        {
            this.expandedNodes.Clear();
            this.expandedChildrenCount = 0;

            this.scrollingEnumerator.MoveTo( gotoActivity );

            return this.scrollingEnumerator.CurrentIndex;
        }

        public void Collapse( ActivityViewModel activity )
        {
            if ( !this.IsExpanded( activity.Node ) )
            {
                return;
            }

            logger.Write( LogLevel.Info, "Collapsing node {Index}.", activity.Index );

            ExpandedNode node;
            if ( !this.expandedNodes.TryGetValue( activity.Node, out node ) )
            {
                return;
            }

            int removeChildrenCount = this.CountExpandedNodesRecursive( node );

            // Move back to the top of the node.
            if ( this.scrollingEnumerator.CurrentIndex > activity.Index )
            {
                if ( this.scrollingEnumerator.CurrentIndex <= activity.Index + removeChildrenCount )
                {
                    this.scrollingEnumerator.MoveTo( activity.Index );
                }
                else
                {
                    this.scrollingEnumerator.CurrentIndex -= removeChildrenCount;
                }
            }

            this.Collapse( node );

            if ( node.Parent != null )
            {
                node.Parent.ExpandedChildren.Remove( activity.Node );
            }

            if ( this.expandedChildrenCount < removeChildrenCount )
            {
                throw new AssertionFailedException();
            }

            this.expandedChildrenCount -= removeChildrenCount;

            this.InvalidateCache();


        }

        private int CountExpandedNodesRecursive( ExpandedNode node )
        {
            int total = node.ChildrenCount;
            foreach (var child in node.ExpandedChildren.Values)
            {
                total += this.CountExpandedNodesRecursive(child);
            }

            return total;
        }

        private void Collapse( ExpandedNode expandedNode )
        {
            this.expandedNodes.Remove( expandedNode.Node );

            foreach ( var child in expandedNode.ExpandedChildren.Values )
            {
                this.Collapse( child );
            }

            
        }


        #region MyRegion

        void ICollection.CopyTo( Array array, int index )
        {
            throw new NotSupportedException();
        }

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

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        bool IList.IsFixedSize => false;

        #endregion
    }
}
