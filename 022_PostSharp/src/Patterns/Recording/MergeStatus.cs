namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// The result of <see cref="OperationDescriptor.TryMerge"/>.
    /// </summary>
    public enum MergeStatus
    {
        /// <summary>
        /// The descriptor cannot be merged with the other one.
        /// </summary>
        None,

        /// <summary>
        /// The descriptor can be merged with the other one, but the other descriptor
        /// is changed as a result of the merge.
        /// </summary>
        Mergeable,

        /// <summary>
        /// The merge is commutative, i.e. the other descriptor is no longer necessary.
        /// </summary>
        Commutative
    }
}
