using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// What the engine knows of the conventions of the compiler that produced the module: state machines, backing
    /// fields, names of lambdas and local functions, kinds of parameters. Implemented by <see cref="BaseCompilerAdapter"/>
    /// and its C#, Visual Basic and unknown-language adapters, which also give the semantics of declarations.
    /// </summary>
    public interface ICompilerAdapterService : ISemanticInfoService
    {
        /// <summary>
        /// Gets the state machine that implements a method (from its public method or its <c>MoveNext</c> method);
        /// the kind is <see cref="StateMachineKind.None"/> when the method is no state machine.
        /// </summary>
        StateMachineInfo GetStateMachineInfo( MethodDefDeclaration method );

        bool IsAsyncStateMachineType( TypeDefDeclaration typeDef );

        bool IsIteratorStateMachineType( TypeDefDeclaration typeDef );

        FieldInfo GetBackingField( PropertyInfo propertyInfo );

        FieldDefDeclaration GetBackingField( PropertyDeclaration property );

        /// <summary>
        /// Gets the name of the automatic property whose backing field has a given name, or <c>null</c>.
        /// </summary>
        string GetAutomaticPropertyName( string fieldName );

        /// <summary>
        /// Determines whether a method name is that of a lambda or anonymous method.
        /// </summary>
        bool IsAnonymousMethodName( string methodName );

        /// <summary>
        /// Gets the source name of a local function from the name of its method, or <c>null</c>.
        /// </summary>
        string ParseLocalFunctionName( string methodName );

        bool IsExtensionBlockMetadata( MetadataDeclaration declaration );

        ParameterKind GetParameterKind( ParameterDeclaration parameter );

        bool IsByRefLikeType( ITypeSignature type );
    }
}

namespace PostSharp.Sdk.Extensibility.Compilers
{
    public static class CompilerAdapterServiceExtensions
    {
        /// <summary>
        /// Determines whether a property is an automatic property of the compiler (it has a backing field).
        /// </summary>
        public static bool IsAutoImplementedProperty( this ICompilerAdapterService compilerAdapterService, PropertyDeclaration property )
            => compilerAdapterService.GetBackingField( property ) != null;
    }
}
