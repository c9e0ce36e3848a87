using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Provides information to subscribers of the <see cref="IAggregatable.AncestorChanged"/> event.
    /// </summary>
    public sealed class AncestorChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new <see cref="AncestorChangedEventArgs"/> instance.
        /// </summary>
        /// <param name="child">The child for which ancestors have changed.</param>
        public AncestorChangedEventArgs(object child)
        {
            // The child is stored as given; null is not rejected.
            this.Child = child;
        }

        /// <summary>
        /// Gets the child for which ancestors have changed.
        /// </summary>
        public object Child { get; private set; }
    }
}
