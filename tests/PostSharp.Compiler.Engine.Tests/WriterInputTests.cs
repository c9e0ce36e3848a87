using System;
using System.Linq;
using System.Runtime.InteropServices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.MarshalTypes;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // What the module writer takes from a module read from a file, beyond its types and methods: the data of fields
    // mapped to a section, marshalling descriptors, the native resources and the signatures of indexed properties.
    public class WriterInputTests
    {
        private static readonly int[] initialData = { 3, 1, 4, 1, 5, 9, 2, 6 };

        public WriterInputTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        private sealed class Native
        {
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 16 )]
            internal string fixedName;

            [DllImport( "libc" )]
            internal static extern int puts( [MarshalAs( UnmanagedType.LPStr )] string text, [MarshalAs( UnmanagedType.LPArray, SizeParamIndex = 2 )] int[] values, int count );

            internal int this[ string key, long index ] => key.Length + (int) index + Enumerable.Repeat( 0, initialData.Length ).Count();

            internal static int Count( int first, __arglist ) => first + new ArgIterator( __arglist ).GetRemainingCount();

            internal static int CallCount() => Count( 1, __arglist( 2, "three" ) );
        }

        [Fact]
        public void ReadsFieldDataMarshallingResourcesAndPropertySignatures()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(WriterInputTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration native = module.FindTypeDefinition( typeof(Native).FullName );

            // The array initializer's bytes stand in a field with an RVA, in the code section.
            byte[] expected = initialData.SelectMany( System.BitConverter.GetBytes ).ToArray();
            DataSectionDeclaration data = module.Data.Single( d => d.Value.SequenceEqual( expected ) );
            Assert.Equal( DataSectionKind.Text, data.SectionKind );

            FixedStringMarshalType fixedString = Assert.IsType<FixedStringMarshalType>( native.Fields.GetByName( "fixedName" ).MarshalType );
            Assert.Equal( 16, fixedString.Size );

            MethodDefDeclaration puts = native.Methods.GetOneByName( "puts" );
            Assert.Equal( UnmanagedType.LPStr, Assert.IsType<IntrinsicMarshalType>( puts.Parameters[0].MarshalType ).UnmanagedType );
            ArrayMarshalType array = Assert.IsType<ArrayMarshalType>( puts.Parameters[1].MarshalType );
            Assert.Equal( 2, array.ArraySizeParameterIndex );

            // An assembly compiled with unsafe code requests SkipVerification: a permission set of attributes.
            PermissionSetDeclaration request = Assert.Single( module.AssemblyManifest.PermissionSets.ToArray() );
            Assert.Null( request.Xml );
            PermissionDeclaration permission = Assert.Single( request.Attributes );
            Assert.Equal( "System.Security.Permissions.SecurityPermissionAttribute", permission.Type.GetReflectionName() );

            // The compiler's version resource (type 16) is read from the resource section.
            Assert.Contains( module.UnmanagedResources, r => r.Type.IsId && r.Type.Id == 16 );

            // A generic method instance (Enumerable.Repeat<int>, which the indexer calls) is a
            // method of its own: named by its generic method, with the signature bound to its arguments' count.
            IMethod repeat = module.Tables.GetDeclarations( TokenType.MethodSpec ).OfType<IMethod>().First( m => m.Name == "Repeat" );
            Assert.Equal( "Repeat", repeat.GetMethodDefinition().Name );
            Assert.Equal( 2, repeat.ParameterCount );
            MethodSpecDeclaration repeatSpec = (MethodSpecDeclaration) repeat;
            Assert.Same( repeat, repeatSpec.GenericMethod.GetGenericInstance( repeatSpec.GenericArguments, BindingOptions.Default ) );

            // The call site with a variable argument list references the method it calls (its MemberRef's class).
            MethodDefDeclaration count = native.Methods.GetOneByName( "Count" );
            MethodRefDeclaration varargCall = (MethodRefDeclaration) Assert.Single( count.MethodRefs );
            Assert.Same( count, varargCall.GetMethodDefinition() );
            Assert.Equal( 3, varargCall.ParameterCount );

            IMethodSignature indexer = native.Properties.Single();
            Assert.Equal( PostSharp.Sdk.CodeModel.CallingConvention.HasThis, indexer.CallingConvention );
            Assert.Equal( new[] { "System.String", "System.Int64" }, Enumerable.Range( 0, indexer.ParameterCount ).Select( i => indexer.GetParameterType( i ).GetReflectionName() ) );
        }

        [Fact]
        public void ForwardedNestedTypesStandUnderTheTypeThatDeclaresThem()
        {
            // The netstandard facade forwards its types, nested ones included, to the implementation assemblies.
            string facade = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( typeof(object).Assembly.Location ), "Facades", "netstandard.dll" );
            using Domain domain = new Domain();
            AssemblyManifestDeclaration manifest = domain.LoadAssembly( facade ).ManifestModule.AssemblyManifest;

            ExportedTypeDeclaration list = manifest.ExportedTypes.GetByName( "System.Collections.Generic.List`1" );
            ExportedTypeDeclaration enumerator = manifest.FindExportedType( "System.Collections.Generic.List`1+Enumerator" );
            Assert.Same( list, enumerator.Implementation );
            Assert.Equal( "Enumerator", enumerator.Name );
            Assert.Contains( enumerator, list.NestedTypes.GetByEmitOrder() );
            Assert.Null( manifest.ExportedTypes.GetByName( "Enumerator" ) );
            Assert.Equal( "System.Collections.Generic.List`1+Enumerator", enumerator.GetTypeDefinition().GetReflectionName() );
        }

        [Fact]
        public void PreparingForTheWriterAppliesPseudoAttributesAndWindowsRuntimeNames()
        {
            ModuleDeclaration module = new ModuleDeclaration();
            AssemblyRefDeclaration windows = new AssemblyRefDeclaration { Name = "Windows", Attributes = AssemblyRefAttributes.WindowsRuntime };
            AssemblyRefDeclaration runtime = new AssemblyRefDeclaration { Name = "System.Runtime" };
            module.AssemblyRefs.Add( windows );
            module.AssemblyRefs.Add( runtime );

            // [Serializable] made in the code model is stored as the type's flag, not as an attribute row.
            TypeRefDeclaration serializable = new TypeRefDeclaration { Name = "System.SerializableAttribute" };
            runtime.TypeRefs.Add( serializable );
            MethodRefDeclaration constructor = new MethodRefDeclaration { Name = ".ctor", CallingConvention = PostSharp.Sdk.CodeModel.CallingConvention.HasThis };
            serializable.MethodRefs.Add( constructor );
            TypeDefDeclaration type = new TypeDefDeclaration { Name = "Ns.Data" };
            module.Types.Add( type );
            CustomAttributeDeclaration attribute = new CustomAttributeDeclaration( constructor );
            type.CustomAttributes.Add( attribute );

            module.ProcessPseudoCustomAttributes();
            Assert.True( attribute.IsPseudoCustomAttribute );
            Assert.Equal( System.Reflection.TypeAttributes.Serializable, type.Attributes & System.Reflection.TypeAttributes.Serializable );

            // A reference to the .NET projection of a Windows Runtime type goes back to the Windows Runtime type.
            TypeRefDeclaration uri = new TypeRefDeclaration { Name = "System.Uri" };
            runtime.TypeRefs.Add( uri );
            module.ResolveWinRtProjections();
            Assert.Equal( "Windows.Foundation.Uri", uri.Name );
            Assert.Same( windows, uri.ResolutionScope );
            Assert.Same( serializable, runtime.TypeRefs.GetByName( "System.SerializableAttribute" ) );
        }
    }
}
