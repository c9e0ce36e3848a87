using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Base class for type adapters, which define the aggregation model of a type.
    /// </summary>
    public class TypeAdapter
    {
        /// <summary>
        /// Cached once at construction so the Any-instance properties can combine it with the
        /// virtual IsImmutable and IsThreadSafe without repeating reflection.
        /// </summary>
        private readonly bool isSealed;

        /// <summary>
        /// Shared empty array returned by the default ObjectReferenceTypes, so callers never
        /// receive null.
        /// </summary>
        private static readonly Type[] emptyTypes = ArrayHelper.Empty<Type>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeAdapter"/> class.
        /// </summary>
        /// <param name="type">Adapted type.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="type"/> is <b>null</b>.</exception>
        protected TypeAdapter(Type type)
        {
            if ( type == null )
            {
                throw new ArgumentNullException("type");
            }

            this.AdaptedType = type;
            // Value types count as sealed because no subclass can add mutable state to them.
            this.isSealed = ReflectionApiWrapper.IsValueType( this.AdaptedType ) || ReflectionApiWrapper.IsSealed( this.AdaptedType );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeAdapter"/> class.
        /// </summary>
        /// <param name="isSealed">Indicates whether the type is sealed.</param>
        protected TypeAdapter( bool isSealed )
        {
            // Used by adapters that are not bound to one type, so AdaptedType stays null for them.
            this.isSealed = isSealed;
        }

        /// <summary>
        /// Gets the type whose aggregation model is defined by the current <see cref="TypeAdapter"/>.
        /// </summary>
        public Type AdaptedType { get; private set; }

        /// <summary>
        /// Gets an array indicating which classes can be reached from the current 
        /// object by following reference relationships only.
        /// </summary>
        public virtual IList<Type> ObjectReferenceTypes
        {
            // By default no further types are reachable by reference, so AreAllImmutable finds
            // nothing to reject.
            get { return emptyTypes; }
        }

        /// <summary>
        /// Gets a value indicating whether all the instances of the type <see cref="AdaptedType"/> are immutable.
        /// </summary>
        public virtual bool IsImmutable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a value indicating whether any instance of the type <see cref="AdaptedType"/> is immutable.
        /// </summary>
        public virtual bool IsAnyInstanceImmutable
        {
            get
            {
                // An unsealed type is never reported as immutable for any instance, because a
                // derived class may add mutable fields.
                return this.IsImmutable && this.isSealed;
            }
        }

        /// <summary>
        /// Returns a value indicating whether any instance of the type <see cref="AdaptedType"/> is thread-safe.
        /// </summary>
        public virtual bool IsAnyInstanceThreadSafe
        {
            get
            {
                // The same sealing rule as IsAnyInstanceImmutable applies, so a derived class
                // cannot break the guarantee.
                return this.IsThreadSafe && this.isSealed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current class is thread-safe, i.e. all its instances can be used safely by multiple threads.
        /// </summary>
        public virtual bool IsThreadSafe
        {
            // Immutability is the default reason for thread safety; a subclass overrides this to
            // claim thread safety for mutable types.
            get { return this.IsImmutable; }
        }

        /// <summary>
        /// Gets a value indicating whether the current type defines parent-child relations with other types.
        /// </summary>
        public virtual RelationshipKind EligibleRelationshipKind
        {
            get { return RelationshipKind.None; }
        }

        /// <summary>
        /// Enumerates the children of a parent object.
        /// </summary>
        /// <param name="obj">The parent object.</param>
        /// <param name="visitor">A callback method called for each child. If the callback returns <b>false</b>, the 
        /// enumeration is aborted immediately.</param>
        /// <param name="options">Options for the traversal.</param>
        /// <param name="state">A state argument passed to <paramref name="visitor"/> whenever it is called.</param>
        /// <returns><b>true</b> if all the children have been enumerated, or <b>false</b> if the operation
        ///         was aborted by the <paramref name="visitor"/> delegate.</returns>
        ///         <exception cref="NotSupportedException">The type does not support child visiting.</exception>
        public virtual bool VisitChildren( object obj, ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            // The default adapter has no children, so the enumeration always completes and returns
            // true.
            return true;
        }

        /// <summary>
        /// Sets the parent of the current object to a given new parent.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="relationshipInfo">The relationship between object <paramref name="obj"/> and the new parent.</param>
        /// <param name="attacher">An object that exposes the attach operation, i.e. a method with the same signature as <see cref="IAttacher.Attach"/>.</param>
        /// <param name="attacherState">An object passed as the second argument of the <paramref name="attacher"/> delegate.</param>
        /// <returns><b>true</b> if the operation succeeded, <b>false</b> if the operation was aborted.</returns>
        /// <exception cref="NotSupportedException">The current object is a <see cref="TypeAdapter"/> that does not define any parent-child relationship.</exception>
        /// <exception cref="InvalidOperationException">The current object already has a parent, or <see cref="AttachToParent"/> has been called
        /// recursively for a same object with the same relationship kind.</exception>
        public virtual bool AttachToParent( object obj, RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
        {
            // The default implementation attaches nothing and reports success.
            return true;
        }

        /// <summary>
        /// Removes the current object from its current parent.
        /// </summary>
        /// <param name="obj">The object being detached.</param>
        /// <param name="parent">The parent object of <paramref name="obj"/>.</param>
        /// <param name="relationshipInfo">The relationship between <paramref name="obj"/> and its parent.</param>
        /// <exception cref="NotSupportedException">The current object is a <see cref="TypeAdapter"/> that does not define any parent-child relationship.</exception>
        /// <exception cref="InvalidOperationException">The current object does not have any parent, or <see cref="DetachFromParent"/> has been called
        /// recursively for a same object with the same relationship kind.</exception>
        public virtual bool DetachFromParent( object obj, object parent, RelationshipInfo relationshipInfo )
        {
            // The default implementation detaches nothing and reports success.
            return true;
        }

        /// <summary>
        /// Sets the parent of a given object to a given new parent.
        /// </summary>
        /// <param name="item">The object being attached</param>
        /// <param name="relationshipInfo">The relationship between <paramref name="item"/> and the new parent.</param>
        /// <param name="attacher"> An object that exposes the attach operation, i.e. a method with the same signature as <see cref="IAttacher.Attach"/>.</param>
        /// <param name="attacherState">An object passed as the second argument of the <paramref name="attacher"/> delegate.</param>
        /// <returns><b>true</b> if the operation succeeded, <b>false</b> if the operation was aborted.</returns>
        /// <exception cref="InvalidOperationException">The object already has another parent, or this method has been called
        /// recursively for the same object.</exception>
        protected bool AttachChild( object item, RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
        {
            return AggregatableImpl.AttachChild( item, relationshipInfo, attacher, attacherState );
        }

        /// <summary>
        /// Removes a given object from its current parent.
        /// </summary>
        /// <param name="item">The object being detached.</param>
        /// <param name="itemParent">The current parent of <paramref name="item"/>.</param>
        /// <param name="relationshipInfo">The relationship between <paramref name="item"/> and its current parent.</param>
        /// <exception cref="InvalidOperationException"><paramref name="item"/> cannot be detached, or this method
        /// has been called recursively for the same object.</exception>
        protected bool DetachChild( object item, object itemParent, RelationshipInfo relationshipInfo )
        {
            return AggregatableImpl.DetachChild( item, itemParent, relationshipInfo );
        }
    }
}
