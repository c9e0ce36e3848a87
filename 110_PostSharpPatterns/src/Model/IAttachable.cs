using System.Linq;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents the attachable aspect of an aggregate object.
    /// </summary>
    /// <remarks>
    /// This interface must be distinguished from the
    /// <see cref="IAggregatable"/> interface, which also defines
    /// the behavior to handle the multiplicity of aggregation relationships,
    /// while <see cref="IAttachable"/> only defines one a single owner   
    /// (the parent) can be set and no notification in case of its 
    /// disposal neither in its descendance.
    /// </remarks>
    public interface IAttachable : IAggregatable
    {
        /// <summary>
        /// Attaches the object to a parent.
        /// </summary>
        /// <param name="relationshipInfo">Information about the relationship of the current object to its parent.</param>
        /// <param name="attacher">The object to which the current object must be attached; the attacher cannot be <c>null</c>.</param>
        /// <param name="attacherState">A custom state previously returned by <see cref="IAttacher.GetNode"/>.</param>
        /// <returns><see langword="true"/> if the current object has been attached to the <paramref name="attacher"/>,
        /// otherwise <see langword="false"/>, which happens when the current object is already attached to another attacher.</returns>
        bool AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState);

        /// <summary>
        /// Detaches the current object from its parent.
        /// </summary>
        bool DetachFromParent();
    }
}
