/*
 * Adapts immutable collection types to the model's relationship system. Derived classes supply the
 * items through GetItems, and this base enumerates them to visit, attach or detach them as
 * children. The item type's eligible relationship kind, read once in the constructor, decides two
 * things: whether visiting descends into the items, and whether a value-type collection can act as
 * a parent surrogate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    abstract class ImmutableCollectionBaseTypeAdapter : TypeAdapter
    {
        private readonly RelationshipKind itemRelationshipKind;
        protected ImmutableCollectionBaseTypeAdapter(Type type, Type itemType, string itemName = "Item")
            : base(type)
        {
            // The item kind is cached at construction, so the TypeAnalyzer is queried once per
            // adapter rather than on every visit.
            this.itemRelationshipKind = TypeAnalyzer.Instance.GetTypeAdapter(itemType).EligibleRelationshipKind;
            this.ChildInfo = new ChildInfo(itemName, itemType, default(RelationshipInfo));
        }

        protected ChildInfo ChildInfo { get; private set; }
        public override bool IsImmutable
        {
            get { return true; }
        }


        public override bool VisitChildren( object obj, ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            // Items of kind Reference are skipped. Otherwise the walk stops and returns false as
            // soon as the visitor returns false for any item.
            if ( this.itemRelationshipKind != RelationshipKind.Reference )
            {
                foreach ( var item in this.GetItems( obj ) )
                {
                    if ( !visitor( item, this.ChildInfo, state ) )
                        return false;
                }
            }
            return true;
        }

        protected abstract IEnumerable GetItems( object obj );

        public override RelationshipKind EligibleRelationshipKind
        {
            get 
            {
                // A value-type collection becomes a ParentSurrogate only when its items can be
                // children or surrogates. For example, items of kind Reference or None give None.
                if (AdaptedType.IsValueType())
                {
                    switch (this.itemRelationshipKind)
                    {
                        case RelationshipKind.Child:
                        case RelationshipKind.ParentSurrogate:
                        case RelationshipKind.ChildOrParentSurrogate:
                            return RelationshipKind.ParentSurrogate;

                        default:
                            return RelationshipKind.None;
                    }
                }
                else
                {
                    // Reference-type collections accept either role, whatever the item kind.
                    return RelationshipKind.ChildOrParentSurrogate;
                }
            }
        }
        private static bool ShouldAttach( RelationshipInfo relationshipInfo)
        {
            // The decision uses the relationship declared for the items, not the collection's own
            // relationship.
            switch (relationshipInfo.ItemsRelationship)
            {
                case RelationshipKind.Child:
                case RelationshipKind.ParentSurrogate:
                case RelationshipKind.ChildOrParentSurrogate:
                    return true;
            }
            return false;
        }
        public override bool AttachToParent( object obj, RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
        {
            if ( ShouldAttach(relationshipInfo) )
            {
                foreach ( var item in this.GetItems( obj ) )
                {
                    // Each item is attached as a plain Child, whatever the parent's requested
                    // kind.
                    this.AttachChild( item, new RelationshipInfo( RelationshipKind.Child, RelationshipKind.Child), attacher, attacherState );
                }
            }
            // Returns true whether or not any item was attached.
            return true;
        }

        public override bool DetachFromParent( object obj, object parent, RelationshipInfo relationshipInfo )
        {
            if ( ShouldAttach(relationshipInfo) )
            {
                foreach ( var item in this.GetItems( obj ) )
                {
                    this.DetachChild( item, parent, new RelationshipInfo( RelationshipKind.Child, RelationshipKind.Child) );
                }
            }
            return true;
        }
    }
}
