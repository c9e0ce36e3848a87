namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Encapsulate events defined by the <see cref="IAggregatable"/> interface.
    /// </summary>
    interface IAggregatableEventRaiser
    {

        /// <summary>
        /// Raises the <see cref="IAggregatable.AncestorChanged"/> event raised when the parent changed and when a child were attached or detached.
        /// </summary>
	    void OnAncestorChanged(AncestorChangedEventArgs args);


        /// <summary>
        /// Raises the <see cref="IAggregatable.ParentChanged"/> event.
        /// </summary>
        void OnParentChanged();

        /// <summary>
        /// Event-like method raised when a child is attached.
        /// </summary>
        /// <param name="child">The attached child.</param>
        void OnChildAttached(object child, ChildInfo childInfo);

        /// <summary>
        /// Event-like method raised when a child is detached.
        /// </summary>
        /// <param name="child">The detached child.</param>
        void OnChildDetached(object child, ChildInfo childInfo);
    }
}
