/*
 * Answers reflection-level questions about methods, members, types and assemblies for the project.
 * Where a declaration is needed, it binds the argument to one in the project module with
 * FindDeclaration. It then delegates to the compiler adapter service (state machines, backing
 * fields, automatic property names), to the semantic info service (compiler-generated flags), or
 * to DeclarationIdentifierGenerator. Initialize must run before GetSemanticInfo, which uses the
 * service it stores. Every public method throws ArgumentNullException on a null argument. The ones
 * that must bind a member throw BindingException when it is not found in the module, while
 * IsAvailableInTargetFramework returns the lookup result instead.
 */
using System;
using System.Globalization;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    internal class ReflectionHelperService : Task, IReflectionHelperService
    {
        private ISemanticInfoService semanticInfoService;

        protected override void Initialize()
        {
            base.Initialize();
            // Fetched once here and reused by every GetSemanticInfo call.
            this.semanticInfoService = this.Project.GetService<ISemanticInfoService>( true );
        }

        public StateMachineKind GetStateMachineKind( MethodInfo method )
        {
            if ( method == null )
                throw new ArgumentNullException( "method" );
            // A constructed generic method such as M<int> is replaced by its definition M<T>
            // before the module lookup.
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
                method = method.GetGenericMethodDefinition();
            MetadataDeclaration declaration;
            TokenType tokenType;
            if ( !this.Project.Module.FindDeclaration( method, out declaration, out tokenType ) )
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot find method {0}.{1}.", (object) method.DeclaringType.FullName, (object) method.Name ) );
            // The found declaration is cast to MethodDefDeclaration, and the state machine kind
            // comes from the compiler adapter.
            return this.Project.GetService<ICompilerAdapterService>( true ).GetStateMachineInfo( (MethodDefDeclaration) declaration ).Kind;
        }

        public MethodInfo GetStateMachinePublicMethod( MethodInfo method )
        {
            if ( method == null )
                throw new ArgumentNullException( "method" );
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
                method = method.GetGenericMethodDefinition();
            MetadataDeclaration declaration;
            TokenType tokenType;
            if ( !this.Project.Module.FindDeclaration( method, out declaration, out tokenType ) )
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot find method {0}.{1}.", (object) method.DeclaringType.FullName, (object) method.Name ) );

            // If the state machine info has no PublicMethod, the null-conditional makes the result
            // null.
            return (MethodInfo) this.Project.GetService<ICompilerAdapterService>( true ).GetStateMachineInfo(
                (MethodDefDeclaration) declaration ).PublicMethod?.GetSystemMethod();
        }

        public AssemblyName GetAssemblyName( Assembly assembly )
        {
            if ( assembly == null )
                throw new ArgumentNullException( "assembly" );
            return assembly.GetName();
        }

        public bool AssemblyReferenceMatchesDefinition( AssemblyName reference, AssemblyName definition )
        {
            if ( reference == null )
                throw new ArgumentNullException( "reference" );
            if ( definition == null )
                throw new ArgumentNullException( "definition" );
            // Matching is delegated entirely to System.Reflection's
            // AssemblyName.ReferenceMatchesDefinition.
            return AssemblyName.ReferenceMatchesDefinition( reference, definition );
        }

        public bool AssemblyReferenceMatchesDefinition( AssemblyName reference, Assembly definition )
        {
            if ( reference == null )
                throw new ArgumentNullException( "reference" );
            if ( definition == null )
                throw new ArgumentNullException( "definition" );
            // Same test as the overload above, after taking the definition's AssemblyName with
            // GetName.
            return AssemblyName.ReferenceMatchesDefinition( reference, definition.GetName() );
        }

        public DeclarationIdentifier GetDeclarationIdentifier( MemberInfo member )
        {
            if ( member == null )
                throw new ArgumentNullException( "member" );
            MetadataDeclaration declaration;
            TokenType tokenType;
            if ( !this.Project.Module.FindDeclaration( member, out declaration, out tokenType ) )
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot find declaration {0}.", (object) member ) );
            // The identifier combines the module's assembly id, the declaring type's token index
            // and the member's ordinal, as computed by DeclarationIdentifierGenerator.
            return DeclarationIdentifierGenerator.GetDeclarationIdentifer( declaration );
        }

        public bool IsCompilerGenerated( MemberInfo memberInfo )
        {
            if ( memberInfo == null )
                throw new ArgumentNullException( "memberInfo" );

            // Reads the flag from the semantic info, so a member missing from the module throws
            // BindingException rather than returning false.
            return this.GetSemanticInfo( memberInfo ).IsCompilerGenerated;
        }

        public bool IsCompilerGenerated( Type type )
        {
            if ( type == null )
                throw new ArgumentNullException( "type" );
            return this.GetSemanticInfo( type ).IsCompilerGenerated;
        }

        public SemanticInfo GetSemanticInfo( MemberInfo memberInfo )
        {
            if ( memberInfo == null )
                throw new ArgumentNullException( "memberInfo" );

            // Find the declaration of the element.
            MetadataDeclaration declaration;
            TokenType tokenType;
            if ( !this.Project.Module.FindDeclaration( memberInfo, out declaration, out tokenType ) )
                throw new BindingException( string.Format( CultureInfo.InvariantCulture, "Cannot find declaration {0}.", (object) memberInfo ) );

            // Uses the service cached by Initialize.
            return this.semanticInfoService.GetSemanticInfo( declaration );
        }

        public SemanticInfo GetSemanticInfo( Type type )
        {
            if ( type == null )
                throw new ArgumentNullException( "type" );
            // A Type is a MemberInfo, so types share the member path.
            return this.GetSemanticInfo( (MemberInfo) type );
        }

        public FieldInfo GetBackingField( PropertyInfo propertyInfo )
        {
            if ( propertyInfo == null )
                throw new ArgumentNullException( "propertyInfo" );
            // The compiler adapter service is looked up on each call, and the result is whatever
            // it returns for this property.
            return this.Project.GetService<ICompilerAdapterService>( true ).GetBackingField( propertyInfo );
        }

        public string GetAutomaticPropertyName( string fieldName )
        {
            if ( fieldName == null )
                throw new ArgumentNullException( "fieldName" );
            return this.Project.GetService<ICompilerAdapterService>( true )
                .GetAutomaticPropertyName( fieldName );
        }

        public bool IsAvailableInTargetFramework( MemberInfo memberInfo )
        {
            if ( memberInfo == null )
                throw new ArgumentNullException( "memberInfo" );

            MetadataDeclaration declaration;
            TokenType tokenType;
            // This overload's extra false argument comes with a bool result, so a member that
            // cannot be found yields false instead of a BindingException.
            return this.Project.Module.FindDeclaration( memberInfo, false, out declaration, out tokenType );
        }
        
        public bool IsAvailableInTargetFramework( Type type )
        {
            if ( type == null )
                throw new ArgumentNullException( "type" );
            
            MetadataDeclaration declaration;
            TokenType tokenType;
            // Same lookup as the MemberInfo overload, applied to a Type.
            return this.Project.Module.FindDeclaration( type, false, out declaration, out tokenType );
        }
    }
}
