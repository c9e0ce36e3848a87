using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Extension points for dynamically handling <see cref="INotifyPropertyChanging"/>.
    /// </summary>
    public abstract class NotifyPropertyChangingAdapter
    {
        /// <summary>
        /// Adds a handler to an object instance.
        /// </summary>
        /// <param name="instance">Instance on which to add the handler. Its type is guaranteed by <see cref="IsSupported"/>.</param>
        /// <param name="handler">A delegate to call to notify that a property has been changed.</param>
        /// <returns>A handler that can be passed to <see cref="RemoveHandler"/> to remove this same handler.</returns>
        public abstract Delegate AddHandler( object instance, Action<string> handler );

        /// <summary>
        /// Removes a handler from an instance.
        /// </summary>
        /// <param name="instance">Instance on which to remove the handler. Its type is guaranteed by <see cref="IsSupported"/>.</param>
        /// <param name="handler">A handler obtained by a previous call to <see cref="AddHandler"/>.</param>
        /// <returns><c>true</c> if the handler has been successfully removed, <c>false</c> if the handler was not found.</returns>
        public abstract bool RemoveHandler( object instance, Delegate handler );

        /// <summary>
        /// Determines how an <see cref="NotifyPropertyChangingAdapter"/> is supported.
        /// </summary>
        /// <param name="instance">The instance tested for support.</param>
        /// <returns>True if the object is supported and the adapter will be invoked, false if the adapter doesn't support this object.</returns>
        public abstract bool IsSupported( object instance );

        /// <summary>
        /// Initializes a new <see cref="NotifyPropertyChangingAdapter"/>.
        /// </summary>
        protected NotifyPropertyChangingAdapter( NotifyPropertyChangingAdapter next )
        {
            this.Next = next;
        }

        internal virtual bool IsInitialized => true;

        /// <summary>
        /// Gets the next <see cref="NotifyPropertyChangingAdapter"/>.
        /// </summary>
        protected NotifyPropertyChangingAdapter Next { get; private set; }
    }
}
