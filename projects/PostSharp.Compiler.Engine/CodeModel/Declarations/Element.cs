using System;
using System.ComponentModel;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base of every node of the code model: knows its parent, the collection and role it has there, and its domain.
    /// </summary>
    public abstract partial class Element : IElement
    {
        private Element parent;
        private ElementCollection parentCollection;
        private string role;

        internal Element()
        {
        }

        /// <inheritdoc />
        [Browsable( false )]
        public Element Parent
        {
            get => this.parent;

            // Gives a parent without a collection or role (a declaration that stands on its own beside the elements of a
            // module, as a delegate signature).
            internal set => this.SetParent( value, null );
        }

        /// <summary>
        /// Gets the role of the current element in its parent (the name of the child collection holding it).
        /// </summary>
        [Browsable( false )]
        public string Role => this.role;

        /// <inheritdoc />
        [Browsable( false )]
        public Domain Domain => this.GetDomain();

        internal abstract Domain GetDomain();

        /// <summary>
        /// Gets the collection of the parent that holds the current element, or <c>null</c>.
        /// </summary>
        internal ElementCollection ParentCollection => this.parentCollection;

        /// <summary>
        /// Called before the element joins a parent (added to a child collection, or given as a member of its parent).
        /// </summary>
        internal virtual void OnAttaching( Element parent, string role, bool moving )
        {
        }

        /// <summary>
        /// Called after the element left its parent.
        /// </summary>
        internal virtual void OnDetached( bool moving )
        {
        }

        internal void SetParent( Element parent, ElementCollection collection, string role, bool moving )
        {
            if ( parent == null )
                throw new ArgumentNullException( nameof(parent) );

            if ( this.parent != null && !moving && this.parent != parent )
                throw new InvalidOperationException( string.Format( "The element {0} already belongs to another parent.", this ) );

            this.OnAttaching( parent, role, moving );
            this.parent = parent;
            this.parentCollection = collection;
            this.role = role;
        }

        /// <summary>
        /// Attaches the element to a parent without a collection (a member held in a field of the parent, such as a method
        /// body or a return parameter).
        /// </summary>
        internal void SetParent( Element parent, string role ) => this.SetParent( parent, null, role, false );

        internal void ClearParent( bool moving )
        {
            this.parent = null;
            this.parentCollection = null;
            this.role = null;
            this.OnDetached( moving );
        }

        /// <summary>
        /// Determines whether the children of the element may be loaded now (lazy collections load only under an element
        /// that is itself loaded).
        /// </summary>
        internal virtual bool IsDeeplyLoaded() => true;

        /// <summary>
        /// Clears the values that the element computed and keeps (it is called after a move).
        /// </summary>
        public virtual void ClearCache()
        {
        }

        /// <summary>
        /// Called after a property changed; a property that keys the element in its parent's collection (name, ordinal)
        /// re-files it there.
        /// </summary>
        internal virtual void OnPropertyChanged( string propertyName, object oldValue, object newValue )
        {
            if ( this.parentCollection is IElementKeyChangeSink sink && oldValue != null && !Equals( oldValue, newValue ) &&
                 (propertyName == "Name" || propertyName == "Ordinal") )
            {
                sink.OnItemKeyChanged( this, oldValue );
            }
        }
    }
}
