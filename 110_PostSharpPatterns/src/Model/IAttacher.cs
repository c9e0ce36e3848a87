using System.Linq;

namespace PostSharp.Patterns.Model
{
	/// <summary>
	/// Defines the interface to access the children or ancestors of an aggregatable object.
    /// This interface is to be implemented by the object the acts as the "container".
    /// Depending on the relationship, this object can be the ancestor or descendant of the 
    /// object represented by the current <see cref="IAggregatableImpl"/>. 
    /// It is also possible that the current object act both as an ancestor and descendant.
	/// </summary>
    public interface IAttacher
    {
        /// <summary>
        /// Gets, from the object implementing the <see cref="IAttacher"/> interface,
        /// the object's state embeding the mechanisms for the management of the aggregatable aspect.
        /// </summary>
        /// <param name="state">The objet implementing the current interface.</param>
        /// <returns>Returns the node embeded in the object.</returns>
        object GetNode(object state);

        /// <summary>
        /// Event-like method raised when a object is attached to the current object.
        /// </summary>
        /// <param name="state">Custom state object.</param>
        /// <param name="childInfo">Information about the kind of relationship between the parent and child.</param>
        void OnChildAttached(object state, object parent, object child, ChildInfo childInfo);

        /// <summary>
        /// Event-like method raised when a object is detached from the current object.
        /// </summary>
        /// <param name="state">Custom state object.</param>
        /// <param name="childInfo">Information about the kind of relationship between the parent and child.</param>
        void OnChildDetached(object state, object parent, object child, ChildInfo childInfo);

        /// <summary>
        /// Attaches a child to the current object. If the child is already attached to the current 
        /// object, the method does nothing and returns <c>null</c>.
        /// </summary>
        /// <param name="state">A custom state object previously returned by the <see cref="GetNode"/> method.</param>
        /// <param name="child">The child to attach.</param>
        /// <param name="childInfo">Information about the kind of relationship between the parent and child.</param>
        /// <returns>The node representing the child (what the object must return in its <see cref="IAttacher.GetNode"/> method).</returns>
        object AttachChild(object state, object child, ChildInfo childInfo);

        /// <summary>
        /// Detaches a child from a parent.
        /// </summary>
        /// <param name="state">A custom state object previously returned by the <see cref="GetNode"/> method.</param>
        /// <param name="child">The child to detach.</param>
        /// <param name="childInfo">Information about the kind of relationship between the parent and child.</param>
        /// <returns>The node previously representing the child, or <c>null</c> if the child was not attached.</returns>
        object DetachChild(object state, object child, ChildInfo childInfo);
    }

}
