namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents the value returned by a method of a <see cref="ChildVisitor"/>  delegate type
    /// and which indicates the status of the visit operation (whether to continue and to which
    /// children or siblings).
    /// </summary>
    public enum ChildVisitorStatus
    {
        /// <summary>
        /// 	Continues with children and siblings. This value is the default return value, so a
        /// 	method of a <see cref="ChildVisitor"/> delegate does not need to return a value if
        /// 	it wants the default behavior.
        /// </summary>
        Default,

        /// <summary>
        /// Stop the  visiting entirely.
        /// </summary>
        Stop,

        /// <summary>
        /// Visit the children of the current node, but do not visit the siblings.
        /// </summary>
        /// <remarks>
        /// Currently, this method is not supported in current version of PostSharp Domain
        /// and will throw an <see cref="System.InvalidOperationException"/>; it is reserved
        /// for future versions.
        /// </remarks>
        ContinueWithChildren,

        /// <summary>
        /// Continues with siblings but do not visit the children of the visited child object.
        /// </summary>
        ContinueWithSiblings
    }
}
