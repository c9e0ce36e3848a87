/*
 * Loads this test assembly into a Domain and checks the code model's signatures against
 * System.Reflection.Metadata and reflection readings of the same file. Pair is the fixture: only
 * its signature and its two attributes are read, never its body, which just returns null. One test
 * decodes the method's signature blob and its attribute blobs, then rewrites the attribute blobs
 * byte for byte. The others check type references used as signatures, and generic method instances
 * found through the module. Each test creates and disposes its own Domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The signature blobs of this test assembly decode into the type signatures against the module's declarations:
    // a generic method's signature is named, bound to arguments, turned into a runtime type and compared with a
    // signature built from a runtime type; a custom attribute's blob decodes into its arguments and writes back the same.
    public class SignatureTests
    {
        public SignatureTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// Two attributes with two fixed arguments each; the decoding loop tells them apart by the
        /// first parameter type, System.Type for DefaultValue and a string for Obsolete.
        /// </summary>
        [Obsolete( "kept", false )]
        [System.ComponentModel.DefaultValue( typeof(AttributeTargets), "Method" )]
        private static KeyValuePair<T, int[]>[] Pair<T>( ref T value, List<string> names, int[,] grid ) => null;

        [Fact]
        public void DecodesSignaturesAndAttributeValues()
        {
            using Domain domain = new Domain();
            // The assembly file of this test class, the same file the PEReader opens below.
            ModuleDeclaration module = domain.LoadAssembly( typeof(SignatureTests).Assembly.Location ).ManifestModule;
            MethodInfo pair = typeof(SignatureTests).GetMethod( nameof(Pair), BindingFlags.Static | BindingFlags.NonPublic );

            using PEReader peReader = new PEReader( System.IO.File.OpenRead( typeof(SignatureTests).Assembly.Location ) );
            MetadataReader metadata = peReader.GetMetadataReader();
            // The reflection metadata token is turned into a MethodDefinition handle so that the
            // same row is read from the file's own metadata.
            MethodDefinition definition = metadata.GetMethodDefinition( (MethodDefinitionHandle) System.Reflection.Metadata.Ecma335.MetadataTokens.Handle( pair.MetadataToken ) );

            MethodSignature signature = SignatureReader.ReadMethodSignature( module, metadata.GetBlobReader( definition.Signature ) );
            Assert.Equal( 1, signature.GenericParameterCount );
            // !!0 is the method's generic parameter T; the expected text covers a byref, a generic
            // instance, a single-dimension array and a two-dimensional array.
            Assert.Equal( "System.Collections.Generic.KeyValuePair`2<!!0,System.Int32[]>[] (!!0&, System.Collections.Generic.List`1<System.String>, System.Int32[,])",
                          signature.ToString() );

            // Binding T to double makes the return type KeyValuePair<double, int[]>[] and the
            // first parameter double&, which are checked below as runtime types.
            IMethodSignature bound = signature.MapGenericArguments( new GenericMap( module, null, new ITypeSignature[] { module.Cache.GetIntrinsic( IntrinsicType.Double ) } ) );
            Assert.Equal( typeof(KeyValuePair<double, int[]>[]), bound.ReturnType.GetSystemType( null, null ) );
            Assert.Equal( typeof(double).MakeByRefType(), bound.GetParameterType( 0 ).GetSystemType( null, null ) );

            // A signature built from the runtime type (through the module's type references) equals the decoded one.
            ITypeSignature names = TypeSignature.ConstructType( module, typeof(List<string>), BindingOptions.Default );
            // Equality is checked in both directions and the canonical hash codes must agree,
            // since equal signatures must hash the same. The int[,] parameter must not equal
            // List<string>.
            Assert.True( names.Equals( signature.GetParameterType( 1 ) ) && signature.GetParameterType( 1 ).Equals( names ) );
            Assert.Equal( names.GetCanonicalHashCode(), signature.GetParameterType( 1 ).GetCanonicalHashCode() );
            Assert.False( names.Equals( signature.GetParameterType( 2 ) ) );

            int attributeCount = 0;
            foreach ( CustomAttributeHandle handle in definition.GetCustomAttributes() )
            {
                attributeCount++;
                System.Reflection.Metadata.CustomAttribute attribute = metadata.GetCustomAttribute( handle );
                // The attribute's constructor token is resolved in the module, giving the IMethod
                // whose parameter types drive the blob decoding.
                IMethod constructor = (IMethod) module.GetDeclaration( new MetadataToken( (uint) System.Reflection.Metadata.Ecma335.MetadataTokens.GetToken( attribute.Constructor ) ) );
                MemberValuePairCollection arguments = new MemberValuePairCollection();
                MemberValuePairCollection namedArguments = new MemberValuePairCollection();
                BlobReader blob = metadata.GetBlobReader( attribute.Value );
                SerializationReader.ReadCustomAttribute( constructor, blob, arguments, namedArguments );

                if ( constructor.ParameterCount == 2 && constructor.GetParameterType( 0 ).GetReflectionName() == "System.Type" )
                {
                    Assert.Equal( typeof(AttributeTargets), arguments[0].Value.GetRuntimeValue() );
                    Assert.Equal( "Method", arguments[1].Value.GetRuntimeValue() );
                }
                else
                {
                    Assert.Equal( new object[] { "kept", false }, arguments.Select( a => a.Value.GetRuntimeValue() ) );
                }

                PostSharp.Sdk.Buffers.SegmentedBufferWriter writer = new PostSharp.Sdk.Buffers.SegmentedBufferWriter();
                // The rewritten blob is the prolog 0x0001, then each fixed argument as its value
                // writes it, then a zero count of named arguments, which neither attribute uses.
                // Equal bytes show that the decoded values write back unchanged.
                writer.WriteInt16( 1 );
                foreach ( MemberValuePair argument in arguments )
                    argument.Value.WriteValue( writer, null );
                writer.WriteInt16( 0 );
                Assert.Equal( blob.ReadBytes( blob.Length ), writer.ToArray() );
            }

            // The loop covered exactly the two declared attributes.
            Assert.Equal( 2, attributeCount );
        }

        [Fact]
        public void NamedTypesActAsSignatures()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(SignatureTests).Assembly.Location ).ManifestModule;

            // A reference to a primitive of the core library is written as its element type.
            PostSharp.Sdk.Buffers.SegmentedBufferWriter writer = new PostSharp.Sdk.Buffers.SegmentedBufferWriter();
            foreach ( Type type in new[] { typeof(int), typeof(string), typeof(object) } )
                ((ITypeSignatureInternal) module.FindType( type )).Write( writer, null );
            // 0x08, 0x0e and 0x1c are the ECMA-335 element type codes for int32, string and
            // object.
            Assert.Equal( new byte[] { 0x08, 0x0e, 0x1c }, writer.ToArray() );

            // A reference equals the intrinsic it names and is assigned through the base types and interfaces of its definition.
            ITypeSignature stringRef = module.FindType( typeof(string) );
            Assert.True( ((ITypeSignatureInternal) stringRef).Equals( module.Cache.GetIntrinsic( IntrinsicType.String ), BindingOptions.Default ) );
            // Distance 1, because string derives directly from object.
            Assert.Equal( 1, stringRef.GetAssignmentDistance( module.Cache.GetIntrinsic( IntrinsicType.Object ) ) );
            Assert.True( stringRef.IsAssignableTo( module.FindType( typeof(IComparable) ) ) );
            // This test class does not derive from string, so the assignment is refused.
            Assert.False( module.FindType( typeof(SignatureTests) ).IsAssignableTo( stringRef ) );
        }

        [Fact]
        public void GenericMethodInstancesAreSpecificationsOfTheModule()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(SignatureTests).Assembly.Location ).ManifestModule;
            MethodInfo pair = typeof(SignatureTests).GetMethod( nameof(Pair), BindingFlags.Static | BindingFlags.NonPublic );

            IMethod instance = module.FindMethod( pair.MakeGenericMethod( typeof(double) ) );
            Assert.IsType<MethodSpecDeclaration>( instance );
            // Repeated lookups of the same instantiation return one object, and a different type
            // argument gives another.
            Assert.Same( instance, module.FindMethod( pair.MakeGenericMethod( typeof(double) ) ) );
            Assert.NotSame( instance, module.FindMethod( pair.MakeGenericMethod( typeof(string) ) ) );
            Assert.Equal( typeof(KeyValuePair<double, int[]>[]), instance.ReturnType.GetSystemType( null, null ) );

            // A method of a constructed type is its definition's method referenced in the type instance; its generic method
            // is instantiated there.
            IMethod add = module.FindMethod( typeof(List<int>).GetMethod( nameof(List<int>.Add) ) );
            // Add's parameter is List`1's T; mapping it through the method's generic context gives
            // the type argument Int32.
            Assert.Equal( "System.Int32", add.GetParameterType( 0 ).MapGenericArguments( add.GetGenericContext() ).GetReflectionName() );
            IMethod convert = module.FindMethod( typeof(List<int>).GetMethod( nameof(List<int>.ConvertAll) ).MakeGenericMethod( typeof(string) ) );
            // ConvertAll<string> returns List<TOutput>, so the instantiation maps its method type
            // argument into the return type.
            Assert.Equal( "System.Collections.Generic.List`1<System.String>", convert.ReturnType.GetReflectionName() );
        }
    }
}
