/*
 * Records which activities are expanded in two forms: a flat dictionary for lookups, and a tree of
 * ExpandedNode objects that links each expansion to the node of its expanded parent. Dictionary
 * keys go through the node mapper's logical node, so activities that map to the same logical node
 * share one expanded state. ExpandedChildrenCount totals the child counts of all recorded
 * expansions. The Expanded and Collapsed events fire after each change.
 */
using System;
using System.Collections.Generic;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Enumerators.NodeMapping;

namespace PostSharp.Frigate.Enumerators
{
    public class ActivityVirtualExpandState : IActivityVirtualExpandState
    {
        private readonly INodeMapper nodeMapper;
        /// <summary>
        /// Key is <see cref="ActivityModel"/> in expanded state.
        /// </summary>
        private readonly Dictionary<ActivityModel, ExpandedNode> expandedNodes = new Dictionary<ActivityModel, ExpandedNode>();
        public event Action Expanded;
        public event Action Collapsed;

        public ActivityVirtualExpandState( INodeMapper nodeMapper ) {
            this.nodeMapper = nodeMapper;
        }

        public int ExpandedChildrenCount { get; private set;  }

        public int? Expand( ActivityModel activity, ActivityModel parent, int childrenCount )
        {
            // Returns null and changes nothing when the activity is already expanded or has no
            // children. The IsExpanded check also keeps Dictionary.Add from meeting a duplicate
            // key.
            if ( this.IsExpanded( activity ) || childrenCount == 0)
            {
                return null;
            }

            // If the parent has no recorded node, the new node gets no parent link, so a later
            // collapse of that parent neither counts it nor removes it.
            var parentNode = this.GetNode( parent );
            var newExpandedNode = new ExpandedNode( activity, childrenCount, parentNode );
            this.expandedNodes.Add( nodeMapper.GetLogicalNode( activity ), newExpandedNode );
            
            if ( parentNode != null )
                parentNode.ExpandedChildren.Add( activity, newExpandedNode );

            this.ExpandedChildrenCount += childrenCount;

            this.Expanded?.Invoke();

            return childrenCount;
        }

        public int? Collapse( ActivityModel activity )
        {
            if ( !this.IsExpanded( activity ) )
            {
                return null;
            }

            // Collapsing removes the whole expanded subtree. Example: A is expanded with 3
            // children, one of which is expanded with 2 children. The result is 5, and both
            // entries leave the dictionary.
            var parent = this.GetNode( activity );
            if ( parent == null )
            {
                return null;
            }

            // Find how many expanded descendants there is.
            var totalDescendants = parent.CountExpandedDescendants();

            // Recursively remove descendants.
            this.DoCollapse( parent );

            // Remove this node from the parent node
            if ( parent.Parent != null )
                parent.Parent.ExpandedChildren.Remove( parent.Node );

            // Update the total count.
            if ( this.ExpandedChildrenCount < totalDescendants )
            {
                throw new InvalidOperationException( "Trying to collapse more nodes than is expanded." );
            }
            this.ExpandedChildrenCount -= totalDescendants;

            this.Collapsed?.Invoke();

            return totalDescendants;
        }

        public bool IsExpanded( ActivityModel activity )
        {
            return this.expandedNodes.ContainsKey( nodeMapper.GetLogicalNode( activity ) );
        }

        public ExpandedNode GetNode( ActivityModel activity )
        {
            if ( activity.IsNull )
            {
                return null;
            }
            else
            {
                ExpandedNode expandedNode;
                this.expandedNodes.TryGetValue( nodeMapper.GetLogicalNode( activity ), out expandedNode );
                return expandedNode;
            }
        }

        public void Clear()
        {
            // Unlike Collapse, this raises no event.
            this.expandedNodes.Clear();
            this.ExpandedChildrenCount = 0;
        }

        /// <summary>
        /// Removes the subtree only from the dictionary. Collapse detaches the subtree's root from
        /// its parent node.
        /// </summary>
        private void DoCollapse( ExpandedNode node )
        {
            // First remove the node activity
            this.expandedNodes.Remove( nodeMapper.GetLogicalNode( node.Node ) );

            foreach ( var expandedChild in node.ExpandedChildren.Values )
            {
                // Now remove the children, recursively
                this.DoCollapse( expandedChild );
            }
        }
    }

    /// <summary>
    /// Represents one expansion. ChildrenCount is the count passed to Expand and stays fixed from
    /// then on.
    /// </summary>
    public class ExpandedNode
    {
        public ExpandedNode Parent { get; }
        public ActivityModel Node { get; }
        public int ChildrenCount { get; }
        public Dictionary<ActivityModel, ExpandedNode> ExpandedChildren { get; } = new Dictionary<ActivityModel, ExpandedNode>();

        public ExpandedNode( ActivityModel node, int childrenCount, ExpandedNode parent )
        {
            this.ChildrenCount = childrenCount;
            this.Parent = parent;
            this.Node = node;
        }

        /// <summary>
        /// Gives the rows hidden by collapsing this node: its own children plus, recursively, those
        /// of each expanded descendant.
        /// </summary>
        public int CountExpandedDescendants()
        {
            var descendants = this.ChildrenCount;

            foreach ( var expandedChild in this.ExpandedChildren.Values )
            {
                descendants += expandedChild.CountExpandedDescendants();
            }
            return descendants;
        }
    }
}
