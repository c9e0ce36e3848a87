using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Reflection;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Base class for type adapters.
    /// </summary>
    public class TypeAdapter
    {
        readonly bool isSealed;

        static readonly Type[] emptyTypes = new Type[0];

        /// <summary>
        /// Initializes a new <see cref="TypeAdapter"/>.
        /// </summary>
        /// <param name="type">The type for which the type has to be initialized.</param>
        protected TypeAdapter(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            this.AdaptedType = type;
            this.isSealed = ReflectionApiWrapper.IsValueType( this.AdaptedType ) || ReflectionApiWrapper.IsSealed( this.AdaptedType );
        }

        /// <summary>
        /// Initializes a new <see cref="TypeAdapter"/>.
        /// </summary>
        /// <param name="isSealed">When <c>true</c>, indicates that the type is sealed.</param>
        protected TypeAdapter(bool isSealed)
        {
            this.isSealed = isSealed;
        }

        /// <summary>
        /// Gets the adapted type.
        /// </summary>
        public Type AdaptedType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of types referring to the <see cref="AdaptedType"/> by object reference, i.e., without type adapter.
        /// </summary>
        public virtual IList<Type> ObjectReferenceTypes
        {
            get
            {
                return emptyTypes;
            }
        }

        /// <summary>
        /// Gets a value indicating if the adapted type is immutable (which does not mean
        /// that the object graph leading to instances of the adapted type are immutable).
        /// </summary>
        public virtual bool IsImmutable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating if any instance of the adapted type is immutable.
        /// </summary>
        public virtual bool IsAnyInstanceImmutable
        {
            get
            {
                return this.IsImmutable && this.isSealed;
            }
        }

        /// <summary>
        /// Gets a value indicating if an instance of the adapted type can be considered thread safety.
        /// </summary>
        public virtual bool IsAnyInstanceThreadSafe
        {
            get
            {
                return this.IsThreadSafe && this.isSealed;
            }
        }

        /// <summary>
        /// Gets a value indicating if the type has been declared thread-safe.
        /// </summary>
        public virtual bool IsThreadSafe
        {
            get
            {
                return this.IsImmutable;
            }
        }

        /// <summary>
        /// Gets the kind of relationship for which the adepted type is eligible. A field typed by the
        /// adapted type can be considered to have a relationship with a parent (for instance)
        /// only if the field is tagged by a matching aspect (e.g. <see cref="ParentAttribute" />)
        /// and the adapted type is compatible with the parent relationship.
        /// </summary>
        public virtual RelationshipKind EligibleRelationshipKind
        {
            get
            {
                return RelationshipKind.None;
            }
        }

        /// <summary>
        /// Enumeratates the children of an object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="visitor">The method to be invoked for each decendant.</param>
        /// <param name="options">Options controlling how children are enumerated.</param>
        /// <param name="state">Custom state to be passed to the <paramref name="visitor"/>.</param>
        /// <returns><c>true</c> if the parent should continue enumerating children,
        /// <c>false</c> if the enumeration has been aborted (the <paramref name="visitor"/> returned <c>false</c>.</returns>
        public virtual bool VisitChildren( object obj, ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            return true;
        }

        /// <summary>
        /// Attaches a child to its parent.
        /// </summary>
        /// <param name="obj">The child.</param>
        /// <param name="relationshipInfo">Information about the relationship.</param>
        /// <param name="attacher">A class performing the attach operation recursively.</param>
        /// <param name="attacherState">Custom state passed to the <paramref name="attacher"/> method.</param>
        /// <returns><c>true</c> if the attach operation was successful and children should be
        /// attached recursively, <c>false</c> if the attach operation failed or if the attaching
        /// of children has been cancelled by the attacher.</returns>
        public virtual bool AttachToParent( object obj, RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
        {
            return true;
        }

        /// <summary>
        /// Detaches a child from its parent.
        /// </summary>
        /// <param name="obj">The child.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="relationshipInfo">Information about the relationship.</param>
        /// <returns><c>true</c> if the attach operation was successful and children should be
        /// attached recursively, <c>false</c> if the attach operation failed or if the attaching
        /// of children has been cancelled by the attacher.</returns>
        public virtual bool DetachFromParent( object obj, object parent, RelationshipInfo relationshipInfo )
        {
            return true;
        }

        /// <summary>
        /// Wrapper around <see cref="Aggregatable.AttachChild"/> that exposes a method instead
        /// of requiring a delegate (which is convenient to design <see cref="TypeAdapter"/>s in
        /// other languages, such as VB).
        /// </summary>
        /// <param name="item">The item to be attached.</param>
        /// <param name="relationshipInfo">Information about the relationship.</param>
        /// <param name="attacher">A class performing the attach operation recursively.</param>
        /// <param name="attacherState">Custom state passed to the <paramref name="attacher"/> method.</param>
        /// <returns><c>true</c> if the child has been successfully attached, otherwise <c>false</c>.</returns>
        [SuppressMessage( "Microsoft.Performance", "CA1822:MarkMembersAsStatic" )]
        protected bool AttachChild( object item, RelationshipInfo relationshipInfo, IAttacher attacher,
                                  object attacherState )
        {
            return AggregatableImpl.AttachChild( item, relationshipInfo, attacher, attacherState );
        }

        /// <summary>
        /// Wrapper around <see cref="Aggregatable.DetachChild"/> that exposes a method instead
        /// of requiring a delegate (which is convenient to design <see cref="TypeAdapter"/>s in
        /// other languages, such as VB).
        /// </summary>
        /// <param name="item">The item to be attached.</param>
        /// <param name="itemParent">The prospective parent to be checked.</param>
        /// <param name="relationshipInfo">Information about the relationship.</param>
        /// <returns><c>true</c> if the child has been successfully attached, otherwise <c>false</c>.</returns>
        [SuppressMessage( "Microsoft.Performance", "CA1822:MarkMembersAsStatic" )]
        protected bool DetachChild( object item, object itemParent, RelationshipInfo relationshipInfo )
        {
            return AggregatableImpl.DetachChild( item, itemParent, relationshipInfo );
        }
    }
}
