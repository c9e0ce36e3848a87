using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Base interface for all objects whose lifetime depends on their aggregation role.
    /// Defines not only the parent relationship role (implemented by the derived interface
    /// <see cref="IAttachable"/>) but also methods to manage the relationship with children objects.
    /// </summary>
    public interface IAggregatable
    {
        /// <summary>
        /// Gets the parent of the current node, that is, the direct ancestor. 
        /// </summary>
        /// <remarks>
        /// A node can be attached to a single ancestor, and it will become disposed when the ancestor is disposed.
        /// When a node is attached to the ancestor but has no argument attributing to another given lifetime
        /// strategy, the ancestor becomes the primary owners of the aggregatable, which means that
        /// the single owner and the parent are the same object.
        /// </remarks>
        /// <value>
        /// The current parent of the node, or <c>null</c> if the node has no parent.
        /// </value>
        object Parent { get; }

        /// <summary>
        /// Event raised when the parent of the current node has been changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The <see cref="ParentChanged"/> event is raised after the parent has been changed, that is, its <see cref="Parent"/>
        /// property already returns the new value. 
        /// </para>
        /// <para>
        /// It may be rasied before or after the <see cref="AncestorChanged"/> event.
        /// </para>
        /// </remarks>
        event EventHandler ParentChanged;

        /// <summary>
        /// Event raised when any ancestor of the current node has been changed.
        /// </summary>
        event EventHandler<AncestorChangedEventArgs> AncestorChanged;

        /// <summary>
        /// Gets the <see cref="RelationshipKind"/> used between the parent object (accessible through the 
        /// <see cref="Parent"/> property) adn this object.
        /// </summary>
        RelationshipKind ParentRelationship { get; }

        /// <summary>
        /// Enumerates children of the current node.
        /// </summary>
        /// <param name="visitor">Delegate which gets executed for each child.</param>
        /// <param name="options">Options to the enumeration algorithm.</param>
        /// <param name="state">An opaque parameter passed to the <paramref name="visitor"/> delegate.</param>
        /// <returns><see langword="true"/> if all objects have been traversed, <see langword="false"/> if
        /// enumeration has been stopped because the <paramref name="visitor"/> returned <see langword="false"/>.</returns>
        /// <remarks>
        /// The implementation of enumeration must be reentrant and tolerate modifications of the structure it is enumerating.
        /// </remarks>
        bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object state = null);
    }
}
