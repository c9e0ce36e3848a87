using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Collections;

// The members of the declarations that the module writer (100's ModuleWriter, PeWriter, SerializationUtil) reads, and
// the reader's part of them.
namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The initial data of a field mapped to a data section (a field with an RVA): the bytes and the section they go to.
    /// </summary>
    public sealed class DataSectionDeclaration
    {
        public DataSectionDeclaration( DataSectionKind sectionKind, byte[] value )
        {
            this.SectionKind = sectionKind;
            this.Value = value;
        }

        public DataSectionKind SectionKind { get; set; }

        public byte[] Value { get; set; }
    }

    public abstract partial class MetadataDeclaration
    {
        /// <summary>
        /// Gets or sets whether the declaration is written only where something references it.
        /// </summary>
        internal bool InternalIsWeaklyReferenced
        {
            get => this.IsWeaklyReferenced();
            set => this.SetWeaklyReferenced( value );
        }
    }

    public sealed partial class PropertyDeclaration : IMethodSignature
    {
        private CallingConvention? callingConvention;

        /// <summary>
        /// Gets the types of the parameters of an indexed property.
        /// </summary>
        public List<ITypeSignature> Parameters { get; } = new List<ITypeSignature>();

        /// <summary>
        /// Gets or sets the calling convention of the property signature (<see cref="CallingConvention.HasThis"/> for an
        /// instance property); when not set, it follows the static-ness of the accessors.
        /// </summary>
        public CallingConvention CallingConvention
        {
            get
            {
                if ( this.callingConvention.HasValue )
                    return this.callingConvention.Value;

                MethodDefDeclaration accessor = this.Getter ?? this.Setter;
                return accessor != null && !accessor.IsStatic ? CallingConvention.HasThis : CallingConvention.Default;
            }
            set => this.callingConvention = value;
        }

        int IMethodSignature.ParameterCount => this.Parameters.Count;

        ITypeSignature IMethodSignature.GetParameterType( int index ) => this.Parameters[index];

        ITypeSignature IMethodSignature.ReturnType => this.PropertyType;

        int IMethodSignature.GenericParameterCount => 0;

        public bool ReferencesAnyGenericArgument()
            => (this.PropertyType != null && this.PropertyType.ContainsGenericArguments()) ||
               this.Parameters.Any( type => type != null && type.ContainsGenericArguments() );

        IMethodSignature IMethodSignature.MapGenericArguments( GenericMap genericMap ) => DeclarationSignatures.MapMethodSignature( this, genericMap );

        IMethodSignature IMethodSignature.TranslateMethodSignature( ModuleDeclaration targetModule ) => DeclarationSignatures.TranslateMethodSignature( this, targetModule );

        bool IEquatable<IMethodSignature>.Equals( IMethodSignature other )
            => other != null && MemberLookup.SignatureMatches( this, other, BindingOptions.RespectCallingConvention );
    }

    /// <summary>
    /// A method specification is the generic method it instantiates with its generic arguments: an <see cref="IMethod"/>
    /// whose signature is the method's, bound to the arguments (IL operands and attribute constructors name it so).
    /// </summary>
    public sealed partial class MethodSpecDeclaration : IMethod
    {
        /// <summary>
        /// Gets or sets the calling convention of the instantiation signature (the MethodSpec blob's).
        /// </summary>
        public CallingConvention CallingConvention { get; set; } = CallingConvention.GenericInstance;

        private IMethod Method => this.Parent as IMethod;

        public string Name => this.Method?.Name;

        public IType DeclaringType => this.Method?.DeclaringType;

        public bool IsStatic => this.Method?.IsStatic ?? false;

        public Visibility Visibility => this.Method?.Visibility ?? Visibility.Public;

        public MethodAttributes Attributes => this.Method?.Attributes ?? 0;

        public bool IsVirtual => (this.Attributes & MethodAttributes.Virtual) != 0;

        public bool IsAbstract => (this.Attributes & MethodAttributes.Abstract) != 0;

        public bool IsSealed => (this.Attributes & MethodAttributes.Final) != 0;

        public bool IsNew => (this.Attributes & MethodAttributes.NewSlot) != 0;

        CallingConvention IMethodSignature.CallingConvention => this.Method?.CallingConvention ?? CallingConvention.Default;

        public int ParameterCount => this.Method?.ParameterCount ?? 0;

        public ITypeSignature GetParameterType( int index ) => this.Method.GetParameterType( index )?.MapGenericArguments( this.GetGenericContext() );

        public ITypeSignature ReturnType => this.Method?.ReturnType?.MapGenericArguments( this.GetGenericContext() );

        public int GenericParameterCount => this.Method?.GenericParameterCount ?? 0;

        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => true;

        public bool ContainsGenericArguments()
            => this.GenericArguments.Any( argument => argument.ContainsGenericArguments() ) || (this.DeclaringType?.ContainsGenericArguments() ?? false);

        /// <summary>
        /// Gets the generic context of the instance: the one of its declaring type, with the method's arguments.
        /// </summary>
        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => DeclarationSignatures.GetMethodInstanceMap( this.Module, this.DeclaringType?.GetGenericContext( options ) ?? DeclarationSignatures.EmptyMap,
                                                           this.GenericArguments );

        public bool ReferencesAnyGenericArgument()
        {
            if ( this.ReturnType != null && this.ReturnType.ContainsGenericArguments() )
                return true;

            for ( int i = 0; i < this.ParameterCount; i++ )
            {
                if ( this.GetParameterType( i )?.ContainsGenericArguments() == true )
                    return true;
            }

            return false;
        }

        public IMethodSignature MapGenericArguments( GenericMap genericMap ) => DeclarationSignatures.MapMethodSignature( this, genericMap );

        public IMethodSignature TranslateMethodSignature( ModuleDeclaration targetModule ) => DeclarationSignatures.TranslateMethodSignature( this, targetModule );

        public bool Equals( IMethodSignature other ) => other != null && MemberLookup.SignatureMatches( this, other, BindingOptions.RespectCallingConvention );

        public bool Equals( IMethod other )
        {
            if ( ReferenceEquals( this, other ) )
                return true;

            if ( !(other is MethodSpecDeclaration spec) || spec.GenericArguments.Count != this.GenericArguments.Count || this.Method == null ||
                 !this.Method.Equals( spec.Method ) )
                return false;

            for ( int i = 0; i < this.GenericArguments.Count; i++ )
            {
                if ( !MemberLookup.TypeMatches( this.GenericArguments[i], spec.GenericArguments[i] ) )
                    return false;
            }

            return true;
        }

        MethodDefDeclaration IMethod.GetMethodDefinition() => this.GetMethodDefinition( BindingOptions.Default );

        public IGenericMethodDefinition GetGenericMethod() => this.GenericMethod ?? this.GetMethodDefinition( BindingOptions.DontThrowException );

        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemMethod( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        public MethodBase GetSystemMethod( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => (MethodBase) this.GetReflectionObjectImpl( genericTypeArguments, genericMethodArguments, bindingOptions );

        public IMethod TranslateMethod( ModuleDeclaration targetModule )
            => targetModule == this.Module ? this : DeclarationSignatures.TranslateMethodInstance( targetModule, this, BindingOptions.Default );

        internal override IModuleElement TranslateImpl( ModuleDeclaration targetModule ) => this.TranslateMethod( targetModule );

        public void WriteReflectionName( System.Text.StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        /// <summary>
        /// Writes the name of the method followed by its generic arguments (<c>Method&lt;A,B&gt;</c>).
        /// </summary>
        public void WriteReflectionName( System.Text.StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            this.Method?.WriteReflectionName( stringBuilder, options, mapper );
            stringBuilder.Append( '<' );
            for ( int i = 0; i < this.GenericArguments.Count; i++ )
            {
                if ( i > 0 )
                    stringBuilder.Append( ',' );

                this.GenericArguments[i].WriteReflectionName( stringBuilder, options, mapper );
            }

            stringBuilder.Append( '>' );
        }
    }

    public sealed partial class MethodRefDeclaration
    {
        /// <summary>
        /// Gets a generic parameter of the referenced method (from its definition).
        /// </summary>
        public IGenericParameter GetGenericParameter( int ordinal ) => this.GetMethodDefinition( BindingOptions.DontThrowException )?.GetGenericParameter( ordinal );

        public IMethod GetGenericInstance( IList<ITypeSignature> genericArguments, BindingOptions bindingOptions )
            => this.MethodSpecs.GetGenericInstance( genericArguments, true );

        public IMethod GetGenericInstance( GenericMap genericMap ) => DeclarationSignatures.GetGenericMethodInstance( this, genericMap );
    }

    /// <summary>
    /// A method definition scopes the references that call it with a variable argument list (the MemberRef rows whose
    /// class is the method).
    /// </summary>
    public sealed partial class MethodDefDeclaration : IMemberRefResolutionScope
    {
        private FieldRefDeclarationCollection fieldRefs;
        private MethodRefDeclarationCollection methodRefs;

        /// <summary>
        /// Gets the field references the method scopes (none: a field reference names a type or module).
        /// </summary>
        public FieldRefDeclarationCollection FieldRefs => this.fieldRefs ??= new FieldRefDeclarationCollection( this, "fieldRefs" );

        /// <summary>
        /// Gets the references to the method made for its call sites with a variable argument list.
        /// </summary>
        public MethodRefDeclarationCollection MethodRefs => this.methodRefs ??= new MethodRefDeclarationCollection( this, "methodRefs" );
    }

    public abstract partial class MemberRefDeclaration
    {
        /// <summary>
        /// Gets the type or module reference the member reference is resolved in (the Class column).
        /// </summary>
        public IMemberRefResolutionScope ResolutionScope => this.DeclaringEntity;
    }

    public sealed partial class ManifestResourceDeclaration
    {
        /// <summary>
        /// Gets or sets a function opening the content of an embedded resource (when set, it takes precedence over
        /// <see cref="ContentBytes"/>).
        /// </summary>
        public Func<Stream> ContentStreamProvider { get; set; }

        /// <summary>
        /// Gets the action that writes the content of an embedded resource into the resources of the module being
        /// written (the writer prefixes it with its length).
        /// </summary>
        internal Action<SegmentedBufferWriter> WriteAction => this.WriteContent;

        private void WriteContent( SegmentedBufferWriter writer )
        {
            if ( this.ContentStreamProvider == null )
            {
                writer.WriteBytes( this.ContentBytes ?? Array.Empty<byte>() );
                return;
            }

            // The provider may hand out the same stream each time (the module can be written more than once): it is read
            // from its start and left open.
            Stream stream = this.ContentStreamProvider();
            if ( stream.CanSeek )
                stream.Position = 0;

            byte[] buffer = new byte[81920];
            int read;
            while ( (read = stream.Read( buffer, 0, buffer.Length )) > 0 )
            {
                writer.WriteBytes( buffer, 0, read );
            }
        }
    }

    public sealed partial class ExportedTypeDeclaration
    {
        private IManifestResourceImplementation implementation;

        /// <summary>
        /// Gets or sets where the type stands: the exported type that declares it, the assembly it is forwarded to, or
        /// the file of the assembly that defines it.
        /// </summary>
        public IManifestResourceImplementation Implementation
        {
            get => this.implementation ?? (IManifestResourceImplementation) this.DeclaringExportedType ?? this.ForwardedTo;
            set => this.implementation = value;
        }
    }

    public sealed partial class CustomAttributeDeclaration
    {
        /// <summary>
        /// Gets the declaration the attribute is set on.
        /// </summary>
        public new MetadataDeclaration Parent => (MetadataDeclaration) base.Parent;

        /// <summary>
        /// Gets the value blob the attribute was read with, or a null buffer for an attribute made in the code model.
        /// </summary>
        internal NativeBuffer OriginalSerialization
        {
            get
            {
                if ( this.Blob == null )
                    return NativeBuffer.Null;

                ManagedBuffer buffer = new ManagedBuffer( this.Blob );
                return new NativeBuffer( buffer.Address, buffer.Length, buffer );
            }
        }

        /// <summary>
        /// Gets or sets whether the attribute is a pseudo custom attribute: it is stored in the flags or tables of the
        /// declaration it is set on (see <see cref="ModuleDeclaration.ProcessPseudoCustomAttributes"/>), not as an
        /// attribute row.
        /// </summary>
        public bool IsPseudoCustomAttribute { get; set; }
    }

    public sealed partial class PermissionSetDeclaration
    {
        private string xml;
        private PermissionDeclarationCollection attributes;

        /// <summary>
        /// Gets the declaration the permission set is set on.
        /// </summary>
        public new MetadataDeclaration Parent => (MetadataDeclaration) base.Parent;

        /// <summary>
        /// Gets or sets the permission set in its XML form (the format of .NET 1.x), or <c>null</c> when it is given as
        /// permission attributes.
        /// </summary>
        public string Xml
        {
            get
            {
                this.DecodeBlob();
                return this.xml;
            }
            set
            {
                this.DecodeBlob();
                this.xml = value;
            }
        }

        /// <summary>
        /// Gets the permission attributes of the set (when it is not given in XML).
        /// </summary>
        public PermissionDeclarationCollection Attributes
        {
            get
            {
                this.DecodeBlob();
                return this.attributes;
            }
        }

        /// <summary>
        /// Decodes the blob read from the file, once: an XML set starts with '&lt;' (in UTF-16), a set of attributes with
        /// '.' followed by the count of attributes, each with its type name and the blob of its named arguments.
        /// </summary>
        private unsafe void DecodeBlob()
        {
            if ( this.attributes != null )
                return;

            this.attributes = new PermissionDeclarationCollection();
            byte[] blob = this.Blob;
            if ( blob == null || blob.Length == 0 )
                return;

            if ( blob[0] != (byte) '.' )
            {
                this.xml = System.Text.Encoding.Unicode.GetString( blob ).TrimEnd( '\0' );
                return;
            }

            fixed ( byte* bytes = blob )
            {
                BufferReader reader = new BufferReader( bytes, blob.Length );
                reader.ReadByte();
                int count = (int) reader.ReadCompressedUInt32();
                for ( int i = 0; i < count; i++ )
                {
                    string typeName = reader.ReadPrefixedString();
                    byte[] properties = new byte[(int) reader.ReadCompressedUInt32()];
                    fixed ( byte* target = properties )
                    {
                        reader.ReadBytes( target, properties.Length );
                    }

                    this.attributes.Add( new PermissionDeclaration( this.FindPermissionType( typeName ), typeName, properties, this.Module ) );
                }
            }
        }

        private ITypeSignature FindPermissionType( string typeName )
        {
            try
            {
                return typeName == null ? null : this.Module?.FindType( typeName, BindingOptions.DontThrowException );
            }
            catch ( Exception e ) when ( e is FileLoadException || e is FileNotFoundException || e is ArgumentException )
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A security attribute of a permission set: its type and the properties it sets.
    /// </summary>
    public sealed class PermissionDeclaration
    {
        private readonly byte[] propertiesBlob;
        private readonly ModuleDeclaration module;
        private MemberValuePairCollection properties;

        public PermissionDeclaration( ITypeSignature type )
        {
            this.Type = type;
            this.properties = new MemberValuePairCollection();
        }

        internal PermissionDeclaration( ITypeSignature type, string typeName, byte[] propertiesBlob, ModuleDeclaration module )
        {
            this.Type = type;
            this.TypeName = typeName;
            this.propertiesBlob = propertiesBlob;
            this.module = module;
        }

        /// <summary>
        /// Gets the type of the security attribute (<c>null</c> when the name read from the file names no type that
        /// can be found; see <see cref="TypeName"/>).
        /// </summary>
        public ITypeSignature Type { get; }

        /// <summary>
        /// Gets the assembly-qualified name of the attribute type as read from the file.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// Gets the properties (and fields) that the attribute sets; read from the file, they are decoded when first asked
        /// for.
        /// </summary>
        public MemberValuePairCollection Properties
        {
            get
            {
                if ( this.properties == null )
                {
                    this.properties = new MemberValuePairCollection();
                    this.module?.ModuleReader?.DecodeNamedArguments( this.propertiesBlob, this.properties );
                }

                return this.properties;
            }
        }
    }

    /// <summary>
    /// The permission attributes of a <see cref="PermissionSetDeclaration"/>.
    /// </summary>
    public sealed class PermissionDeclarationCollection : List<PermissionDeclaration>
    {
    }

    public sealed partial class ModuleDeclaration
    {
        /// <summary>
        /// Gets the initial data of the fields of the module that are mapped to a data section.
        /// </summary>
        public IEnumerable<DataSectionDeclaration> Data
            => this.Tables.GetDeclarations( TokenType.FieldDef ).OfType<FieldDefDeclaration>().Where( f => f.InitialValue != null ).Select( f => f.InitialValue );

        /// <summary>
        /// Gives a type signature the form it takes in this module: a type that belongs to another module is translated
        /// into a reference of this one.
        /// </summary>
        public ITypeSignature FixType( ITypeSignature type )
        {
            if ( type == null || type.Module == this )
                return type;

            return type.TranslateType( this );
        }

        /// <summary>
        /// Turns the references to the .NET types that project Windows Runtime types (<c>System.Uri</c> for
        /// <c>Windows.Foundation.Uri</c>, …) back into references to the Windows Runtime types, in the module's Windows
        /// Runtime assembly reference, as a Windows Runtime metadata file names them.
        /// </summary>
        public void ResolveWinRtProjections()
        {
            AssemblyRefDeclaration windowsRuntime = this.AssemblyRefs.ToArray()
                                                        .FirstOrDefault( a => (a.Attributes & AssemblyRefAttributes.WindowsRuntime) != 0 );
            if ( windowsRuntime == null )
                return;

            Dictionary<string, string> projections = new Dictionary<string, string>();
            foreach ( KeyValuePair<string, string> mapping in WinRtTypeNameConverter.Mappings )
            {
                projections[mapping.Value.Replace( " ", "" )] = mapping.Key;
            }

            foreach ( AssemblyRefDeclaration assemblyRef in this.AssemblyRefs.ToArray() )
            {
                if ( assemblyRef == windowsRuntime || (assemblyRef.Attributes & AssemblyRefAttributes.WindowsRuntime) != 0 )
                    continue;

                foreach ( TypeRefDeclaration typeRef in assemblyRef.TypeRefs.ToArray() )
                {
                    // A reference the Windows Runtime assembly already holds under that name is left as it is.
                    if ( !projections.TryGetValue( typeRef.Name + "," + assemblyRef.Name, out string windowsRuntimeName ) ||
                         windowsRuntime.TypeRefs.GetByName( windowsRuntimeName ) != null )
                        continue;

                    assemblyRef.TypeRefs.Remove( typeRef );
                    typeRef.Name = windowsRuntimeName;
                    windowsRuntime.TypeRefs.Add( typeRef );
                }
            }
        }

        /// <summary>
        /// Applies the attributes of the module that the metadata stores as flags rather than as attribute rows (pseudo
        /// custom attributes without arguments: <c>Serializable</c>, <c>NonSerialized</c>, <c>ComImport</c>,
        /// <c>PreserveSig</c>, <c>In</c>, <c>Out</c>, <c>Optional</c>, <c>SpecialName</c>) to the declarations that carry
        /// them, and marks them so that the writer emits no row for them.
        /// </summary>
        public void ProcessPseudoCustomAttributes()
        {
            foreach ( CustomAttributeDeclaration attribute in this.Tables.GetDeclarations( TokenType.CustomAttribute ).OfType<CustomAttributeDeclaration>() )
            {
                if ( attribute.IsPseudoCustomAttribute || !(attribute.Constructor?.DeclaringType is INamedType attributeType) )
                    continue;

                attribute.IsPseudoCustomAttribute = ApplyPseudoCustomAttribute( attributeType.Name, attribute.Parent );
            }
        }

        private static bool ApplyPseudoCustomAttribute( string attributeTypeName, MetadataDeclaration target )
        {
            switch ( attributeTypeName )
            {
                case "System.SerializableAttribute" when target is TypeDefDeclaration type:
                    type.Attributes |= TypeAttributes.Serializable;
                    return true;
                case "System.Runtime.InteropServices.ComImportAttribute" when target is TypeDefDeclaration type:
                    type.Attributes |= TypeAttributes.Import;
                    return true;
                case "System.NonSerializedAttribute" when target is FieldDefDeclaration field:
                    field.Attributes |= FieldAttributes.NotSerialized;
                    return true;
                case "System.Runtime.InteropServices.PreserveSigAttribute" when target is MethodDefDeclaration method:
                    method.ImplementationAttributes |= MethodImplAttributes.PreserveSig;
                    return true;
                case "System.Runtime.InteropServices.InAttribute" when target is ParameterDeclaration parameter:
                    parameter.Attributes |= ParameterAttributes.In;
                    return true;
                case "System.Runtime.InteropServices.OutAttribute" when target is ParameterDeclaration parameter:
                    parameter.Attributes |= ParameterAttributes.Out;
                    return true;
                case "System.Runtime.InteropServices.OptionalAttribute" when target is ParameterDeclaration parameter:
                    parameter.Attributes |= ParameterAttributes.Optional;
                    return true;
                case "System.Runtime.CompilerServices.SpecialNameAttribute":
                    switch ( target )
                    {
                        case TypeDefDeclaration type:
                            type.Attributes |= TypeAttributes.SpecialName;
                            return true;
                        case MethodDefDeclaration method:
                            method.Attributes |= MethodAttributes.SpecialName;
                            return true;
                        case FieldDefDeclaration field:
                            field.Attributes |= FieldAttributes.SpecialName;
                            return true;
                        case PropertyDeclaration property:
                            property.Attributes |= PropertyAttributes.SpecialName;
                            return true;
                        case EventDeclaration @event:
                            @event.Attributes |= EventAttributes.SpecialName;
                            return true;
                        default:
                            return false;
                    }

                default:
                    return false;
            }
        }
    }

    public sealed partial class ModuleReader
    {
        /// <summary>
        /// Decodes the properties of a permission attribute: their count, then each named argument as in a custom
        /// attribute (in <c>Writing/</c>, over the serialization types).
        /// </summary>
        internal void DecodeNamedArguments( byte[] blob, MemberValuePairCollection namedArguments ) => this.ReadNamedArguments( blob, namedArguments );

        /// <summary>
        /// Reads a marshalling descriptor (FieldMarshal row) into a <see cref="MarshalType"/>.
        /// </summary>
        private unsafe MarshalType ReadMarshalType( BlobHandle handle )
        {
            byte[] blob = this.GetBlob( handle );
            if ( blob == null || blob.Length == 0 )
                return null;

            fixed ( byte* bytes = blob )
            {
                BufferReader reader = new BufferReader( bytes, blob.Length );
                return MarshalType.Read( ref reader );
            }
        }

        /// <summary>
        /// Gets the kind of the section that holds the data at a relative virtual address: code (<c>.text</c>), thread
        /// local storage or plain data.
        /// </summary>
        private DataSectionKind GetDataSectionKind( int rva )
        {
            foreach ( SectionHeader section in this.peReader.PEHeaders.SectionHeaders )
            {
                if ( rva < section.VirtualAddress || rva >= section.VirtualAddress + Math.Max( section.VirtualSize, section.SizeOfRawData ) )
                    continue;

                if ( (section.SectionCharacteristics & SectionCharacteristics.ContainsCode) != 0 )
                    return DataSectionKind.Text;

                return section.Name == ".tls" ? DataSectionKind.ThreadLocalStorage : DataSectionKind.Data;
            }

            return DataSectionKind.Default;
        }
    }
}

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Compares marshal types by what they describe (the module writer shares the blob of equal ones).
    /// </summary>
    public sealed class MarshalTypeComparer : IEqualityComparer<MarshalType>
    {
        private static readonly MarshalTypeComparer instance = new MarshalTypeComparer();

        public static MarshalTypeComparer GetInstance() => instance;

        public bool Equals( MarshalType x, MarshalType y )
        {
            if ( ReferenceEquals( x, y ) )
                return true;

            return x != null && y != null && x.Equals( y );
        }

        public int GetHashCode( MarshalType obj ) => obj.GetCanonicalHashCode();
    }

    /// <summary>
    /// Compares permission sets by their serialization (the module writer shares the blob of equal ones): the XML text,
    /// or the permission attributes, each by its type name and the properties it sets.
    /// </summary>
    internal sealed class PermissionSetSerializationComparer : IEqualityComparer<PermissionSetDeclaration>
    {
        public bool Equals( PermissionSetDeclaration x, PermissionSetDeclaration y )
        {
            if ( ReferenceEquals( x, y ) )
                return true;

            if ( x == null || y == null || x.Xml != y.Xml )
                return false;

            if ( x.Xml != null )
                return true;

            if ( x.Attributes.Count != y.Attributes.Count )
                return false;

            for ( int i = 0; i < x.Attributes.Count; i++ )
            {
                PermissionDeclaration a = x.Attributes[i], b = y.Attributes[i];
                if ( GetTypeName( a ) != GetTypeName( b ) || a.Properties.Count != b.Properties.Count )
                    return false;

                for ( int j = 0; j < a.Properties.Count; j++ )
                {
                    if ( a.Properties[j].MemberKind != b.Properties[j].MemberKind || a.Properties[j].MemberName != b.Properties[j].MemberName ||
                         !Equals( a.Properties[j].Value, b.Properties[j].Value ) )
                        return false;
                }
            }

            return true;
        }

        public int GetHashCode( PermissionSetDeclaration obj )
        {
            if ( obj.Xml != null )
                return StringComparer.Ordinal.GetHashCode( obj.Xml );

            int hashCode = obj.Attributes.Count;
            foreach ( PermissionDeclaration permission in obj.Attributes )
            {
                HashCodeHelper.CombineHashCodes( ref hashCode, StringComparer.Ordinal.GetHashCode( GetTypeName( permission ) ?? "" ) );
                HashCodeHelper.CombineHashCodes( ref hashCode, permission.Properties.Count );
            }

            return hashCode;
        }

        private static string GetTypeName( PermissionDeclaration permission )
        {
            if ( permission.Type is IWriteReflectionName named )
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                named.WriteReflectionName( builder, ReflectionNameOptions.SerializedValueOptions );
                return builder.ToString();
            }

            return permission.TypeName;
        }
    }
}
