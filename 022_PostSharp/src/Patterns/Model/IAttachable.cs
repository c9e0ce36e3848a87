using PostSharp.Patterns.Model.Serialization;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// An aggregatable object that can be attached to a parent, usually an dependent advice implementing <see cref="IAggregatableDependentAdvice{T}"/>.
    /// </summary>
    public interface IAttachable : IAggregatable
    {
        /// <summary>
        /// Attaches the current object to a given parent.
        /// </summary>
        /// <param name="relationshipInfo">Information about the relationship.</param>
        /// <returns><c>true</c> if the operation succeeded, <c>false</c> otherwise.</returns>
        bool AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState );

        /// <summary>
        /// Detaches the current object from its current parent.
        /// </summary>
        /// <returns><c>true</c> if the operation succeeded, <c>false</c> otherwise.</returns>
        bool DetachFromParent();

        void OnDeserialization( object caller );
    }
}
