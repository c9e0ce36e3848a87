using System;
using PostSharp.Patterns.Model.Serialization;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// A component of <see cref="IAttachable"/>, which is part of a tree of objects. Exposes
    /// informations about the parent and children.
    /// </summary>
    /// <remarks>
    /// Children are not exposed at this level because <see cref="AggregatableAttribute"/> cannot determine
    /// what the children are to be set. Subclasses, such as <see cref="IAggregatableCollection"/>, may
    /// expose them.
    /// </remarks>
    public interface IAggregatable
    {
        /// <summary>
        /// Gets the parent, or <c>null</c> if the current object has no parent.
        /// </summary>
        object Parent { get; }

        event EventHandler ParentChanged;

        event EventHandler<AncestorChangedEventArgs> AncestorChanged;

        /// <summary>
        /// Determines the way the current object is related to its parent.
        /// </summary>
        RelationshipKind ParentRelationship { get; }


        /// <summary>
        /// Visits all children relationships.
        /// </summary>
        /// <param name="visitor">Method called for each child located one level below the object, unless the 
        /// <see cref="ChildVisitorOptions.ExcludeIndirectChildren"/> is specified. If the object has
        /// parent surrogates (see <see cref="RelationshipKind.ParentSurrogate"/>) aggregatable children found
        /// in the list of parent surrogates are also visited.
        /// </param>
        /// <param name="state">An arbitrary object that is passed to the <paramref name="visitor"/> method.</param>
        /// <returns>
        /// <c>true</c> if all children were visited successfully, <c>false</c> otherwise.
        /// </returns>
        bool VisitChildren( ChildVisitor visitor,
                                     ChildVisitorOptions options = ChildVisitorOptions.None,
                                     object state = null );
    }

    /// <summary>
    /// An aggregatable that represents a collection of children, modelized as a custom dependent advice.
    /// </summary>
    /// <seealso cref="AggregatableCollectionAttribute" />
    public interface IAggregatableCollection : IAttachable
    {
        RelationshipKind ItemsRelationship { get; }
    }
}
