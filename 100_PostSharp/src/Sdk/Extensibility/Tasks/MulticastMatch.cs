namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Encapsulates the result of a declaration match against a given
    /// multicast targets.
    /// </summary>
    public struct MulticastMatch
    {
        /// <summary>
        /// Represents a successful declaration match.
        /// </summary>
        public static MulticastMatch Success => new MulticastMatch { isSuccessful = true };

        /// <summary>
        /// Creates a new instance representing a failed declaration match.
        /// </summary>
        /// <param name="mismatchReason">Explanation of the mismatch.</param>
        /// <param name="notSelectable">Indicates that the declaration should be
        /// declared as <b>not selectable</b>.</param>
        public static MulticastMatch Failure(string mismatchReason, bool notSelectable = false)
        {
            return new MulticastMatch { mismatchReason = mismatchReason, declarationIsNotSelectable = notSelectable};
        }

        /// <summary>
        /// Indicates that the declaration matches the filters.
        /// </summary>
        public bool IsSuccessful => this.isSuccessful;

        /// <summary>
        /// Gets the explanation of the declaration mismatch,
        /// or <b>null</b> if the declaration is a match.
        /// </summary>
        /// <remarks>This string is used to enhance log messages.</remarks>
        public string MismatchReason => this.mismatchReason;

        /// <summary>
        /// Gets a value indicating whether the declaration that
        /// was not matched should be declared as <b>not selectable</b>.
        /// </summary>
        public bool DeclarationIsNotSelectable => this.declarationIsNotSelectable;

        private bool isSuccessful;
        private string mismatchReason;
        private bool declarationIsNotSelectable;
    }
}
