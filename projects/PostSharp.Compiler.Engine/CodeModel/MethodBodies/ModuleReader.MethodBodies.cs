using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.CodeModel
{
    // The module reader is what the method-body reader asks while it decodes a body (its answers on tokens, user strings
    // and local-variable signatures are in ModuleReader.Bodies.cs).
    public sealed partial class ModuleReader : IMethodBodyTokenResolver
    {
        /// <summary>
        /// Gets the symbols of a method from the module's debug reader (its portable PDB), if the module has one: bodies
        /// come with their sequence points and lexical scopes.
        /// </summary>
        IDebugMethod IMethodBodyTokenResolver.GetDebugMethod( MethodDefDeclaration method ) => this.module.DebugReader?.GetMethod( method.MetadataToken );
    }
}
