/*
 * Node implements IAttachable and IAttacher by forwarding to an AggregatableImpl. The constructor
 * creates the impl first, then advises the Children collection and attaches it to the node, in
 * that order. Parent, ParentRelationship, both events, and every attach and detach call go to the
 * impl. VisitChildren optionally reports the collection itself and then hands the visit of its
 * items to the collection.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Model.Tests
{
    // A class implemented the way the aggregatable aspect implements its target: an AggregatableImpl holds the
    // parent, and a [Child] collection field (a parent surrogate whose items are children) is advised and attached
    // when the object is built.
    internal sealed class Node : IAttachable, IAttacher
    {
        /// <summary>
        /// One ChildInfo is shared by all nodes. It names the Children property and its type, and
        /// its RelationshipInfo is used both to advise the collection and to attach it.
        /// </summary>
        private static readonly ChildInfo childrenInfo = new ChildInfo(
            "Children", typeof(AdvisableCollection<Node>), new RelationshipInfo( RelationshipKind.Child, RelationshipKind.ChildOrParentSurrogate ) );

        private AggregatableImpl impl;

        public Node( string name )
        {
            this.Name = name;
            // The impl must exist before Children is attached, because the attach calls below go
            // through it. The node serves as both the attached object and its own attacher.
            this.impl = new AggregatableImpl( this, new AttacherInstance( this, this ), null, RelationshipKind.Child );
            this.Children = new AdvisableCollection<Node>();
            AggregatableServices.Advice( this.Children, childrenInfo.RelationshipInfo );

            // The parent returned by OnAdding is what OnChildAttached receives. This pair attaches
            // the collection to this node, and the tests then see root as a's parent.
            var parent = this.impl.OnAdding( this.Children, childrenInfo );
            this.impl.OnChildAttached( parent, this.Children, childrenInfo );
        }

        public string Name { get; }

        public AdvisableCollection<Node> Children { get; }

        public override string ToString() => this.Name;

        public object Parent => this.impl.Parent;

        public RelationshipKind ParentRelationship => this.impl.ParentRelationship;

        public event EventHandler ParentChanged
        {
            add => this.impl.ParentChanged += value;
            remove => this.impl.ParentChanged -= value;
        }

        public event EventHandler<AncestorChangedEventArgs> AncestorChanged
        {
            add => this.impl.AncestorChanged += value;
            remove => this.impl.AncestorChanged -= value;
        }

        public bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object state = null )
        {
            // The nodes in the collection are reached through the collection's IAggregatable.
            var children = this.Children.QueryInterface<IAggregatable>();
            // If the visitor returns false for the collection itself, the visit ends with false
            // before any item is seen.
            if ( ( options & ChildVisitorOptions.IncludeParentSurrogates ) != 0 && !visitor( this.Children, childrenInfo, state ) )
            {
                return false;
            }

            // ExcludeIndirectChildren returns true without visiting the items; otherwise the
            // result of the collection's visit is returned.
            return ( options & ChildVisitorOptions.ExcludeIndirectChildren ) != 0 || children.VisitChildren( visitor, options, state );
        }

        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
            => this.impl.AttachToParent( new AttacherInstance( attacherState, attacher ), relationshipInfo, false );

        bool IAttachable.DetachFromParent() => this.impl.DetachFromParent();

        /// <summary>
        /// Nothing is restored after deserialization.
        /// </summary>
        void IAttachable.OnDeserialization( object caller )
        {
        }

        /// <summary>
        /// The state is ignored; the node is always itself.
        /// </summary>
        object IAttacher.GetNode( object state ) => this;

        void IAttacher.OnChildAttached( object state, object parent, object child, ChildInfo childInfo ) => this.impl.OnChildAttached( parent, child, childInfo );

        void IAttacher.OnChildDetached( object state, object parent, object child, ChildInfo childInfo ) => this.impl.OnChildDetached( parent, child, childInfo );

        object IAttacher.AttachChild( object state, object child, ChildInfo childInfo ) => this.impl.AttachChild( child, childInfo );

        object IAttacher.DetachChild( object state, object child, ChildInfo childInfo ) => this.impl.DetachChild( child, childInfo );
    }
}
