using System;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The module reader fills the code model from a file: this test assembly is read into a domain, and its types,
    // methods, parameters and attributes are found as the engine's callers look them up; a reference to the core library
    // resolves by reading that assembly through the domain's locator.
    public class ModuleReaderTests
    {
        public ModuleReaderTests()
        {
            // The declarations need the licence manager that the host starts first.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        private sealed class Nested
        {
            internal static string Join( string separator, int count ) => string.Join( separator, Enumerable.Repeat( "x", count ) );

            internal static string Concat( string a, string b ) => string.Concat( a, b );
        }

        [Fact]
        public void ReadsTypesMethodsParametersAndReferences()
        {
            using Domain domain = new Domain();
            AssemblyEnvelope assembly = domain.LoadAssembly( typeof(ModuleReaderTests).Assembly.Location );
            ModuleDeclaration module = assembly.ManifestModule;

            Assert.Equal( typeof(ModuleReaderTests).Assembly.GetName().Name, assembly.Name );
            Assert.Same( assembly, domain.Assemblies.GetOneByName( assembly.Name ) );

            TypeDefDeclaration testType = assembly.GetTypeDefinition( typeof(ModuleReaderTests).FullName );
            TypeDefDeclaration nested = assembly.GetTypeDefinition( typeof(ModuleReaderTests).FullName + "+Nested" );
            Assert.Same( testType, nested.DeclaringType );
            Assert.Equal( typeof(Nested).FullName, nested.GetReflectionName() );

            MethodDefDeclaration join = nested.Methods.GetOneByName( "Join" );
            Assert.Equal( new[] { "separator", "count" }, join.Parameters.Select( p => p.Name ) );
            Assert.Equal( "System.Int32", join.Parameters[1].ParameterType.GetReflectionName() );
            Assert.Equal( "System.String", join.ReturnType.GetReflectionName() );
            Assert.True( join.IsStatic );
            Assert.Same( join, module.GetDeclaration( new MetadataToken( (uint) typeof(Nested).GetMethod( "Join", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic ).MetadataToken ) ) );

            // The base type is a reference into the core library, which the domain reads when it is resolved.
            TypeDefDeclaration objectType = testType.BaseType.GetTypeDefinition();
            Assert.Equal( "System.Object", objectType.Name );
            Assert.NotSame( module, objectType.Module );

            // Events are read when first asked for, with their accessors.
            EventDeclaration assemblyResolve = objectType.Module.FindTypeDefinition( "System.AppDomain" ).Events.GetByName( "AssemblyResolve" );
            Assert.Equal( "add_AssemblyResolve", assemblyResolve.Adder.Name );

            // A member reference resolves to the overload of its signature in the referenced assembly.
            TypeRefDeclaration stringRef = module.AssemblyRefs.ToArray().Select( a => a.TypeRefs.GetByName( "System.String" ) ).Single( t => t != null );
            MethodDefDeclaration concat = stringRef.MethodRefs.GetOneByName( "Concat" ).GetMethodDefinition();
            Assert.Same( stringRef.GetTypeDefinition(), concat.DeclaringType );
            Assert.Equal( new[] { "System.String", "System.String" }, concat.Parameters.Select( p => p.ParameterType.GetReflectionName() ) );

            // The test method carries the attribute of the test framework, through a constructor reference.
            MethodDefDeclaration testMethod = testType.Methods.GetOneByName( nameof(this.ReadsTypesMethodsParametersAndReferences) );
            Assert.Contains( testMethod.CustomAttributes, a => a.Constructor.DeclaringType.GetReflectionName() == typeof(FactAttribute).FullName );
        }

        [Fact]
        public void ReflectionObjectsMapToTheDeclarationsOfTheModule()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(ModuleReaderTests).Assembly.Location ).ManifestModule;

            // Own types are definitions; types of other assemblies are the references the module already has.
            Assert.IsType<TypeDefDeclaration>( module.FindType( typeof(Nested) ) );
            TypeRefDeclaration stringRef = Assert.IsType<TypeRefDeclaration>( module.FindType( typeof(string) ) );
            Assert.Same( stringRef, module.FindType( "System.String" ) );
            int typeRefCount = stringRef.Parent is AssemblyRefDeclaration scope ? scope.TypeRefs.Count : -1;

            IMethod concat = module.FindMethod( typeof(string).GetMethod( nameof(string.Concat), new[] { typeof(string), typeof(string) } ) );
            Assert.Same( stringRef.MethodRefs.GetOneByName( "Concat" ), concat );
            Assert.Same( module.FindType( typeof(string) ), stringRef );
            Assert.Equal( typeRefCount, ((AssemblyRefDeclaration) stringRef.Parent).TypeRefs.Count );

            // A type of the core library gets a reference in the scope of the core library.
            ITypeSignature builder = module.FindType( typeof(System.Text.StringBuilder) );
            Assert.Same( stringRef.Parent, ((TypeRefDeclaration) builder).Parent );
            Assert.Equal( "System.Text.StringBuilder", builder.GetTypeDefinition().Name );
        }

        [Fact]
        public void NewDeclarationsGetTokensAndRenamesRefileThem()
        {
            ModuleDeclaration module = new ModuleDeclaration();
            TypeDefDeclaration first = new TypeDefDeclaration { Name = "Ns.First" };
            TypeDefDeclaration second = new TypeDefDeclaration { Name = "Ns.Second" };
            module.Types.Add( first );
            module.Types.Add( second );

            Assert.Empty( second.Events );
            Assert.Equal( TokenType.TypeDef, second.MetadataToken.TokenType );
            Assert.NotEqual( first.MetadataToken, second.MetadataToken );
            Assert.Same( second, module.GetDeclaration( second.MetadataToken ) );

            first.Name = "Ns.Renamed";
            Assert.Null( module.Types.GetByName( "Ns.First" ) );
            Assert.Same( first, module.Types.GetByName( "Ns.Renamed" ) );
            Assert.Equal( new[] { first, second }, module.Types.GetByEmitOrder() );
        }

        [Fact]
        public void AnAssemblyThatCannotBeFoundIsReported()
        {
            using Domain domain = new Domain();
            AssemblyRefDeclaration missing = new AssemblyRefDeclaration { Name = "No.Such.Assembly" };

            Assert.Null( domain.GetAssembly( missing, BindingOptions.DontThrowException ) );
            Assert.Throws<AssemblyLoadException>( () => domain.GetAssembly( missing ) );
        }
    }
}
