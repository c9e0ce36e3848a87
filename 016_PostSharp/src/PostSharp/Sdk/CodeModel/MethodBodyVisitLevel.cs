namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Determines at which level does the <see cref="IMethodBodyVisitor"/> visit
    /// a method body.
    /// </summary>
    public enum MethodBodyVisitLevel
    {
        /// <summary>
        /// Visit at instruction level.
        /// </summary>
        Default,

        /// <summary>
        /// Visit at instruction level.
        /// </summary>
        Instruction = Default,

        /// <summary>
        /// Visit at instruction sequence level.
        /// </summary>
        Sequence,

        /// <summary>
        /// Visit at instruction block level.
        /// </summary>
        Block
    }
}
