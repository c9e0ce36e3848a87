using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Service of the weaver behind <see cref="ReflectionHelper"/> for what only the code model knows.
    /// </summary>
    public interface IReflectionHelperService : IService
    {
        DeclarationIdentifier GetDeclarationIdentifier( MemberInfo member );

        SemanticInfo GetSemanticInfo( MemberInfo member );

        StateMachineKind GetStateMachineKind( MethodInfo method );
    }
}
