namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A message argument that names a code element as it is: the message formatter writes the element's own display
    /// name, not that of the method a lambda, local function or state machine stands for.
    /// </summary>
    public sealed class VerbatimMessageLocation
    {
        public VerbatimMessageLocation( object codeElement )
        {
            this.CodeElement = codeElement;
        }

        /// <summary>
        /// Gets the code element (a declaration or a reflection object).
        /// </summary>
        public object CodeElement { get; }

        public override string ToString() => this.CodeElement?.ToString();
    }
}
