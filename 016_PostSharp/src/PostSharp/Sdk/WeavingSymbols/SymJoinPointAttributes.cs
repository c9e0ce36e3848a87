namespace PostSharp.Sdk.WeavingSymbols
{
    /// <summary>
    /// List of attributes that can be specified for all join point types.
    /// </summary>
    public struct SymJoinPointAttributes
    {
        private string description;
        private int? linesOfCodeAvoided;

        /// <summary>
        /// Gets or sets a string describing the current element.
        /// </summary>
        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public int? LinesOfCodeAvoided
        {
            get { return this.linesOfCodeAvoided; }
            set { this.linesOfCodeAvoided = value; }
        }
    }
}
