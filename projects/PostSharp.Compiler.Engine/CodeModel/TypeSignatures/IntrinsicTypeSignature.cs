/*
 * Represents the built-in element types (int32, string, object and the like) as per-module
 * singletons, created on demand in the module's array, which is indexed by the enum value. A
 * static table maps runtime full names such as System.Int32 back to intrinsics. Equals and
 * GetCanonicalHashCode use those full names to treat a named type with the same full name as the
 * same type, unless substitution is forbidden. Static switches convert between intrinsics, runtime
 * types, metadata element types, IL keywords and C# keywords. GetAssignmentDistance handles the
 * null type and boxing to object itself, and otherwise defers to the core library definition found
 * through the module.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A type that signatures name by a single element type (<c>int32</c>, <c>string</c>, <c>object</c> …).
    /// One instance per module and <see cref="CodeModel.IntrinsicType"/> (<see cref="GetInstance"/>).
    /// </summary>
    public sealed class IntrinsicTypeSignature : TypeSignature
    {
        /// <summary>
        /// The static constructor fills this table once, and it is only read afterwards; ordinal
        /// comparison means names must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, IntrinsicType> intrinsicTypesByName = new Dictionary<string, IntrinsicType>( StringComparer.Ordinal );

        private readonly ModuleDeclaration module;

        static IntrinsicTypeSignature()
        {
            // Only intrinsics that have a runtime type get an entry, so Null and NativeReal, which
            // GetSystemType maps to null, cannot be found by name.
            foreach ( IntrinsicType intrinsicType in Enum.GetValues( typeof(IntrinsicType) ) )
            {
                Type systemType = GetSystemType( intrinsicType );
                if ( systemType != null )
                {
                    intrinsicTypesByName[systemType.FullName] = intrinsicType;
                }
            }
        }

        /// <summary>
        /// The module may be null; TranslateType, GetTypeDefinition and WriteReflectionName each
        /// check for that case.
        /// </summary>
        internal IntrinsicTypeSignature( IntrinsicType intrinsicType, ModuleDeclaration module )
        {
            this.IntrinsicType = intrinsicType;
            this.module = module;
        }

        /// <summary>
        /// Gets the instance of <paramref name="intrinsicType"/> in <paramref name="module"/>.
        /// </summary>
        public static IntrinsicTypeSignature GetInstance( IntrinsicType intrinsicType, ModuleDeclaration module )
        {
            if ( module == null )
            {
                throw new ArgumentNullException( nameof(module) );
            }

            IntrinsicTypeSignature[] instances = module.IntrinsicTypeSignatures;
            // The enum value is the array index, so the module's array needs a slot for every
            // intrinsic value.
            int index = (int) intrinsicType;
            IntrinsicTypeSignature instance = instances[index];
            if ( instance == null )
            {
                instance = new IntrinsicTypeSignature( intrinsicType, module );
                // Two threads may both build an instance. CompareExchange keeps whichever was
                // stored first, and the other thread takes that one, so every caller sees a single
                // object per slot.
                instance = System.Threading.Interlocked.CompareExchange( ref instances[index], instance, null ) ?? instance;
            }

            return instance;
        }

        public IntrinsicType IntrinsicType { get; }

        public override ModuleDeclaration Module => this.module;

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.Intrinsic;

        #region Mappings

        /// <summary>
        /// Gets the runtime type of an intrinsic, or <c>null</c> for the intrinsics that have none.
        /// </summary>
        internal static Type GetSystemType( IntrinsicType intrinsicType )
        {
            // Null and NativeReal fall to the default case and get null.
            switch ( intrinsicType )
            {
                case IntrinsicType.Void: return typeof(void);
                case IntrinsicType.Object: return typeof(object);
                case IntrinsicType.Boolean: return typeof(bool);
                case IntrinsicType.Char: return typeof(char);
                case IntrinsicType.SByte: return typeof(sbyte);
                case IntrinsicType.Byte: return typeof(byte);
                case IntrinsicType.Int16: return typeof(short);
                case IntrinsicType.UInt16: return typeof(ushort);
                case IntrinsicType.Int32: return typeof(int);
                case IntrinsicType.UInt32: return typeof(uint);
                case IntrinsicType.Int64: return typeof(long);
                case IntrinsicType.UInt64: return typeof(ulong);
                case IntrinsicType.Single: return typeof(float);
                case IntrinsicType.Double: return typeof(double);
                case IntrinsicType.String: return typeof(string);
                case IntrinsicType.IntPtr: return typeof(IntPtr);
                case IntrinsicType.UIntPtr: return typeof(UIntPtr);
                case IntrinsicType.TypedReference: return typeof(TypedReference);
                default: return null;
            }
        }

        /// <summary>
        /// Gets the intrinsic that a type name (<c>System.Int32</c> …) stands for.
        /// </summary>
        public static bool TryConvertTypeNameToIntrinsicType( string typeName, out IntrinsicType intrinsicType )
        {
            if ( typeName == null )
            {
                intrinsicType = default;
                return false;
            }

            return intrinsicTypesByName.TryGetValue( typeName, out intrinsicType );
        }

        internal static CorElementType MapIntrinsicTypeToCorElementType( IntrinsicType intrinsicType )
        {
            switch ( intrinsicType )
            {
                case IntrinsicType.Void: return CorElementType.Void;
                case IntrinsicType.Object: return CorElementType.Object;
                case IntrinsicType.Boolean: return CorElementType.Boolean;
                case IntrinsicType.Char: return CorElementType.Char;
                case IntrinsicType.SByte: return CorElementType.SByte;
                case IntrinsicType.Byte: return CorElementType.Byte;
                case IntrinsicType.Int16: return CorElementType.Int16;
                case IntrinsicType.UInt16: return CorElementType.UInt16;
                case IntrinsicType.Int32: return CorElementType.Int32;
                case IntrinsicType.UInt32: return CorElementType.UInt32;
                case IntrinsicType.Int64: return CorElementType.Int64;
                case IntrinsicType.UInt64: return CorElementType.UInt64;
                case IntrinsicType.Single: return CorElementType.Single;
                case IntrinsicType.Double: return CorElementType.Double;
                case IntrinsicType.String: return CorElementType.String;
                case IntrinsicType.IntPtr: return CorElementType.IntPtr;
                case IntrinsicType.UIntPtr: return CorElementType.UIntPtr;
                case IntrinsicType.TypedReference: return CorElementType.TypedByRef;
                // Null and NativeReal have no element type here and throw; Write maps Null to
                // Object before it calls this method.
                default: throw new ArgumentOutOfRangeException( nameof(intrinsicType), intrinsicType, "This intrinsic has no element type." );
            }
        }

        internal static IntrinsicType MapCorElementTypeToIntrinsicType( CorElementType elementType )
        {
            switch ( elementType )
            {
                case CorElementType.Void: return IntrinsicType.Void;
                case CorElementType.Object: return IntrinsicType.Object;
                case CorElementType.Boolean: return IntrinsicType.Boolean;
                case CorElementType.Char: return IntrinsicType.Char;
                case CorElementType.SByte: return IntrinsicType.SByte;
                case CorElementType.Byte: return IntrinsicType.Byte;
                case CorElementType.Int16: return IntrinsicType.Int16;
                case CorElementType.UInt16: return IntrinsicType.UInt16;
                case CorElementType.Int32: return IntrinsicType.Int32;
                case CorElementType.UInt32: return IntrinsicType.UInt32;
                case CorElementType.Int64: return IntrinsicType.Int64;
                case CorElementType.UInt64: return IntrinsicType.UInt64;
                case CorElementType.Single: return IntrinsicType.Single;
                case CorElementType.Double: return IntrinsicType.Double;
                case CorElementType.String: return IntrinsicType.String;
                case CorElementType.IntPtr: return IntrinsicType.IntPtr;
                case CorElementType.UIntPtr: return IntrinsicType.UIntPtr;
                case CorElementType.TypedByRef: return IntrinsicType.TypedReference;
                default: throw new ArgumentOutOfRangeException( nameof(elementType), elementType, "This element type is no intrinsic." );
            }
        }

        private static string GetILName( IntrinsicType intrinsicType )
        {
            switch ( intrinsicType )
            {
                case IntrinsicType.Void: return "void";
                case IntrinsicType.Object: return "object";
                case IntrinsicType.Boolean: return "bool";
                case IntrinsicType.Char: return "char";
                case IntrinsicType.SByte: return "int8";
                case IntrinsicType.Byte: return "uint8";
                case IntrinsicType.Int16: return "int16";
                case IntrinsicType.UInt16: return "uint16";
                case IntrinsicType.Int32: return "int32";
                case IntrinsicType.UInt32: return "uint32";
                case IntrinsicType.Int64: return "int64";
                case IntrinsicType.UInt64: return "uint64";
                case IntrinsicType.Single: return "float32";
                case IntrinsicType.Double: return "float64";
                case IntrinsicType.String: return "string";
                case IntrinsicType.IntPtr: return "native int";
                case IntrinsicType.UIntPtr: return "native unsigned int";
                case IntrinsicType.NativeReal: return "native float";
                case IntrinsicType.TypedReference: return "typedref";
                // Any intrinsic not listed, such as Null, is written as the word null.
                default: return "null";
            }
        }

        private static string GetLanguageName( IntrinsicType intrinsicType )
        {
            switch ( intrinsicType )
            {
                case IntrinsicType.Void: return "void";
                case IntrinsicType.Object: return "object";
                case IntrinsicType.Boolean: return "bool";
                case IntrinsicType.Char: return "char";
                case IntrinsicType.SByte: return "sbyte";
                case IntrinsicType.Byte: return "byte";
                case IntrinsicType.Int16: return "short";
                case IntrinsicType.UInt16: return "ushort";
                case IntrinsicType.Int32: return "int";
                case IntrinsicType.UInt32: return "uint";
                case IntrinsicType.Int64: return "long";
                case IntrinsicType.UInt64: return "ulong";
                case IntrinsicType.Single: return "float";
                case IntrinsicType.Double: return "double";
                case IntrinsicType.String: return "string";
                // Intrinsics with no C# keyword, such as IntPtr or TypedReference, return null,
                // and WriteReflectionName then falls back to the runtime name.
                default: return null;
            }
        }

        #endregion

        /// <summary>
        /// An instance with no module is returned unchanged.
        /// </summary>
        public override ITypeSignature TranslateType( ModuleDeclaration targetModule )
            => this.module == null || targetModule == this.module ? this : GetInstance( this.IntrinsicType, targetModule );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap ) => this;

        public override bool ContainsGenericArguments() => false;

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => GetSystemType( this.IntrinsicType );

        /// <summary>
        /// Object, String and the null type are reference types; every other intrinsic reports
        /// true, including Void and TypedReference.
        /// </summary>
        public override bool? IsValueTypeSafe()
        {
            switch ( this.IntrinsicType )
            {
                case IntrinsicType.Object:
                case IntrinsicType.String:
                case IntrinsicType.Null:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Every intrinsic except object counts as sealed.
        /// </summary>
        public override bool IsSealed => this.IntrinsicType != IntrinsicType.Object;

        /// <summary>
        /// Only fixed-width primitives report a size; for example, Char gives 2 and Double gives 8.
        /// </summary>
        public override int? GetValueSize()
        {
            switch ( this.IntrinsicType )
            {
                case IntrinsicType.Boolean:
                case IntrinsicType.SByte:
                case IntrinsicType.Byte:
                    return 1;
                case IntrinsicType.Char:
                case IntrinsicType.Int16:
                case IntrinsicType.UInt16:
                    return 2;
                case IntrinsicType.Int32:
                case IntrinsicType.UInt32:
                case IntrinsicType.Single:
                    return 4;
                case IntrinsicType.Int64:
                case IntrinsicType.UInt64:
                case IntrinsicType.Double:
                    return 8;
                default:
                    // Pointer-sized and reference types depend on the platform.
                    return null;
            }
        }

        /// <summary>
        /// Gets the definition of the runtime type (<c>System.Int32</c> …) in the core library.
        /// </summary>
        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
        {
            // Intrinsics without a runtime type, and instances without a module, have no
            // definition.
            Type systemType = GetSystemType( this.IntrinsicType );
            if ( systemType == null || this.module == null )
            {
                return null;
            }

            // DisallowIntrinsicSubstitution keeps the lookup from resolving back to an intrinsic.
            // If the lookup still yields a TypeSignature, there is no definition to return, and
            // the result is null.
            ITypeSignature type = this.module.FindType( systemType, bindingOptions | BindingOptions.DisallowIntrinsicSubstitution );
            if ( type == null || type is TypeSignature )
            {
                return null;
            }

            return type.GetTypeDefinition( bindingOptions );
        }

        /// <summary>
        /// Null never equals an intrinsic.
        /// </summary>
        internal override bool Equals( ITypeSignature reference, BindingOptions options )
        {
            if ( reference == null )
            {
                return false;
            }

            if ( reference is IntrinsicTypeSignature other )
            {
                return other.IntrinsicType == this.IntrinsicType;
            }

            // Other signature kinds and generic parameters never equal an intrinsic.
            if ( reference is TypeSignature || reference is IGenericParameter )
            {
                return false;
            }

            if ( reference is TypeSpecDeclaration typeSpec )
            {
                // A TypeSpec is judged by its underlying signature, with the same options.
                return this.Equals( typeSpec.Signature, options );
            }

            // A named type (System.Int32) stands for the intrinsic unless the caller forbids the substitution.
            if ( ( options & BindingOptions.DisallowIntrinsicSubstitution ) != 0 || !( reference is INamedType ) )
            {
                return false;
            }

            Type systemType = GetSystemType( this.IntrinsicType );
            // For example, a named type whose reflection name is System.Int32 equals the Int32
            // intrinsic.
            return systemType != null && string.Equals( reference.GetReflectionName(), systemType.FullName, StringComparison.Ordinal );
        }

        /// <summary>
        /// The hash of the full name (<c>System.Int32</c>), so that a named type that stands for the same intrinsic hashes
        /// alike.
        /// </summary>
        public override int GetCanonicalHashCode()
        {
            Type systemType = GetSystemType( this.IntrinsicType );
            // Intrinsics without a runtime type hash to their enum value.
            return systemType != null ? StringComparer.Ordinal.GetHashCode( systemType.FullName ) : (int) this.IntrinsicType;
        }

        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            // Equality is tested first, so any intrinsic reaches itself or its matching named type
            // at distance 0, even under RequiresEquality.
            if ( this.Equals( baseType, BindingOptions.Default ) )
            {
                return 0;
            }

            if ( ( options & IsAssignableToOptions.RequiresEquality ) != 0 )
            {
                return -1;
            }

            bool isValueType = this.IsValueTypeSafe().GetValueOrDefault();

            // Because equality was tested first, the null type reaches itself at 0. It reaches a
            // base known to be a reference type at 0 and gets -1 when the base is a value type or
            // unknown, such as a generic parameter.
            if ( this.IntrinsicType == IntrinsicType.Null )
            {
                // null goes to any reference type.
                return baseType.IsValueTypeSafe() == false ? 0 : -1;
            }

            // As a result, string gives 1 and int32 gives 2 when assigned to object.
            if ( baseType is IntrinsicTypeSignature baseIntrinsic && baseIntrinsic.IntrinsicType == IntrinsicType.Object )
            {
                if ( isValueType )
                {
                    // Through System.ValueType, with boxing.
                    return ( options & IsAssignableToOptions.NoAutoBoxing ) != 0 ? -1 : 2;
                }

                return 1;
            }

            // With NoAutoBoxing, a value type cannot reach any base that is known to be a
            // reference type.
            if ( isValueType && ( options & IsAssignableToOptions.NoAutoBoxing ) != 0 && baseType.IsValueTypeSafe() == false )
            {
                return -1;
            }

            // Base classes and interfaces of the runtime type (System.ValueType, IComparable …).
            TypeDefDeclaration typeDefinition = this.GetTypeDefinition();
            if ( typeDefinition == null )
            {
                return -1;
            }

            // The core library definition computes the distance through its base classes and
            // interfaces, and derivedGenericMap comes from that call.
            return ((ITypeSignatureInternal) (ITypeSignature) typeDefinition).GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector,
                                                                                   out derivedGenericMap );
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // C# keywords are used only when requested and when one exists; Int32 gives int, while
            // IntPtr falls through to System.IntPtr.
            if ( ( options & ReflectionNameOptions.UseIntrinsicNames ) != 0 )
            {
                string languageName = GetLanguageName( this.IntrinsicType );
                if ( languageName != null )
                {
                    stringBuilder.Append( languageName );
                    return;
                }
            }

            Type systemType = GetSystemType( this.IntrinsicType );
            // Intrinsics without a runtime type, such as NativeReal, are written with their IL
            // keyword.
            if ( systemType == null )
            {
                stringBuilder.Append( GetILName( this.IntrinsicType ) );
                return;
            }

            // If the lookup yields no named type, the plain name is written without an assembly.
            if ( ( options & ReflectionNameOptions.UseAssemblyName ) != 0 && this.module != null &&
                 this.module.FindType( systemType, BindingOptions.DisallowIntrinsicSubstitution | BindingOptions.DontThrowException ) is INamedType namedType )
            {
                // Assembly-qualified: named as the core library type that the module references.
                namedType.WriteReflectionName( stringBuilder, options, mapper );
                return;
            }

            // With SkipNamespace, the name is Int32 rather than System.Int32.
            if ( ( options & ReflectionNameOptions.SkipNamespace ) != 0 )
            {
                stringBuilder.Append( systemType.Name );
            }
            else
            {
                stringBuilder.Append( systemType.FullName );
            }

        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The null type is encoded as object, because MapIntrinsicTypeToCorElementType has no
            // element type for it.
            bufferWriter.WriteByte( (byte) MapIntrinsicTypeToCorElementType( this.IntrinsicType == IntrinsicType.Null ? IntrinsicType.Object : this.IntrinsicType ) );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // IL text uses the keywords from GetILName, such as int32 or native int.
            writer.WriteKeyword( GetILName( this.IntrinsicType ) );
        }
    }
}
