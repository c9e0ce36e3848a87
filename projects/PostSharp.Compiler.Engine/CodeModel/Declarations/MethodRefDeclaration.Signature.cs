namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class MethodRefDeclaration
    {
        /// <summary>
        /// Gets the signature of the referenced method (calling convention, return type, parameter types).
        /// </summary>
        public MethodSignature Signature => new MethodSignature( this );
    }
}
