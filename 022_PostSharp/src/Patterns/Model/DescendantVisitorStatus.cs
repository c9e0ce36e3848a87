namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Enumerates possible values of the return value of the <see cref="DescendantVisitor"/> callback.
    /// </summary>
    public enum DescendantVisitorStatus
    {
        /// <summary>
        /// Continues with children and skips to siblings, i.e. behaves like
        /// <see cref="ContinueWithChildren" /> unless <see cref="ChildVisitorOptions.ExcludeIndirectChildren" />
        /// is specified.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Stops visiting children and siblings.
        /// </summary>
        Stop = 1,

        /// <summary>
        /// Visits children if not <see cref="ChildVisitorOptions.ExcludeIndirectChildren"/> is specified.
        /// </summary>
        ContinueWithChildren = 2,

        /// <summary>
        /// Goes to the descendant siblings without visiting the descendants of the current object.
        /// </summary>
        ContinueWithSiblings = 3,
    }

    /// <summary>
    /// Method called for each visited descendant.
    /// </summary>
    public delegate DescendantVisitorStatus DescendantVisitor( object descendant, ChildInfo childInfo, object state );

}
