/*
 * Service that returns a syntax-level body for a method definition at a requested abstraction
 * level.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public interface ISyntaxService : IService
    {
        SyntaxMethodBody GetMethodBody( MethodDefDeclaration method, MethodBodyAbstractionLevel abstractionLevel );
    }
}
