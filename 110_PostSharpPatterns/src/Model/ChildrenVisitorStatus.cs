namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Reports the status of the child visiting process.
    /// </summary>
    public enum ChildrenVisitorStatus
    {
        /// <summary>
        /// Default value, equivalent to <see cref="ContinueWithChildren"/>.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Stop visiting the graph.
        /// </summary>
        Stop,

        /// <summary>
        /// Continue visiting the graph with children.
        /// </summary>
        ContinueWithChildren,

        /// <summary>
        /// Continue visiting the graph, but skip children.
        /// </summary>
        ContinueWithSiblings
    }
}
