namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class MethodRefDeclaration
    {
        /// <summary>
        /// Gets or sets, for the reference of a call site with a variable argument list, the index of its first variable
        /// parameter in <c>ParameterTypes</c> (where the module writer writes the sentinel); <c>-1</c> otherwise.
        /// </summary>
        internal int VariableParametersStart { get; set; } = -1;
    }
}
