using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// Tells what a declaration stands for in the source language (a user method, an accessor, a lambda, a compiler-
    /// generated member…). The compiler adapter gives it (<see cref="BaseCompilerAdapter.GetSemanticInfo(MetadataDeclaration)"/>).
    /// </summary>
    public interface ISemanticInfoService : IService
    {
        SemanticInfo GetSemanticInfo( MetadataDeclaration declaration );
    }
}
