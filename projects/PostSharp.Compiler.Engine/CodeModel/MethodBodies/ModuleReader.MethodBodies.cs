using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.CodeModel
{
    // The module reader is what the method-body reader asks while it decodes a body (its answers on tokens, user strings
    // and local-variable signatures are in ModuleReader.Bodies.cs).
    public sealed partial class ModuleReader : IMethodBodyTokenResolver
    {
        /// <summary>
        /// The module reader reads no symbol file: bodies come without sequence points and lexical scopes.
        /// </summary>
        IDebugMethod IMethodBodyTokenResolver.GetDebugMethod( MethodDefDeclaration method ) => null;
    }
}
