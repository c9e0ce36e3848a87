namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Enumeration returned by the <see cref="DescendantVisitor"/> delegate.
    /// The returned value specifies which nodes to visit next.
    /// </summary>
    public enum DescendantVisitorStatus
    {
        /// <summary>
        /// Default behavior ( = ContinueWithChildren for enumeration of descendants, ContinueWithSiblings for enumeration of ancestors).
        /// </summary>
        Default,

        /// <summary>
        /// Stop visiting, return to caller.
        /// </summary>
        Stop,

        /// <summary>
        /// Visit children of the current node.
        /// </summary>
        ContinueWithChildren,

        /// <summary>
        /// Visit sibling of the current node.
        /// </summary>
        ContinueWithSiblings
    }
}
