/*
 * Represents a generic parameter only by its kind and ordinal, with no name, so it can be resolved
 * against any GenericMap in scope. The private constructor makes GetInstance the only way to
 * create one. GetInstance interns instances in per-module lists under a lock, so within a module
 * each kind and ordinal has exactly one object, and TranslateType switches to the list of another
 * module. MapGenericArguments substitutes the bound argument. GetAssignmentDistance first maps the
 * parameter, then tries constraint collection, identity and object, in that order. The writers
 * emit !n or !!n in IL, `n or ``n in ordinal reflection names, and an element type byte followed
 * by the compressed ordinal in binary signatures.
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
    /// A reference to a generic parameter by kind and ordinal (<c>!0</c> for the first type parameter, <c>!!0</c> for
    /// the first method parameter), bound through a <see cref="GenericMap"/>. One instance per module, kind and ordinal
    /// (<see cref="GetInstance"/>).
    /// </summary>
    public sealed partial class GenericParameterTypeSignature : TypeSignature, IGenericParameter
    {
        /// <summary>
        /// This is the module whose intern list holds the instance; TranslateType compares against
        /// it to decide whether a lookup in another module is needed.
        /// </summary>
        private readonly ModuleDeclaration module;

        private GenericParameterTypeSignature( ModuleDeclaration module, int ordinal, GenericParameterKind kind )
        {
            this.module = module;
            this.Ordinal = ordinal;
            this.Kind = kind;
        }

        /// <summary>
        /// Gets the reference to the generic parameter <paramref name="ordinal"/> of <paramref name="kind"/> in
        /// <paramref name="module"/>.
        /// </summary>
        public static GenericParameterTypeSignature GetInstance( ModuleDeclaration module, int ordinal, GenericParameterKind kind )
        {
            if ( module == null )
            {
                throw new ArgumentNullException( nameof(module) );
            }

            if ( ordinal < 0 )
            {
                throw new ArgumentOutOfRangeException( nameof(ordinal) );
            }

            // Type and method parameters are interned in separate lists, so !0 and !!0 are
            // distinct objects.
            List<GenericParameterTypeSignature> instances = kind == GenericParameterKind.Type
                ? module.GenericTypeParameterSignatures
                : module.GenericMethodParameterSignatures;

            // The lock makes the grow-then-read step atomic, so two threads asking for the same
            // ordinal get the same object.
            lock ( instances )
            {
                // Missing ordinals are created in order up to the one requested: asking for 2 on
                // an empty list adds 0, 1 and 2. Each one is built with instances.Count, so its
                // list position and its Ordinal always agree.
                while ( instances.Count <= ordinal )
                {
                    instances.Add( new GenericParameterTypeSignature( module, instances.Count, kind ) );
                }

                return instances[ordinal];
            }
        }

        public int Ordinal { get; }

        public GenericParameterKind Kind { get; }

        public GenericParameterTypeSignature GetReference() => this;

        public override ModuleDeclaration Module => this.module;

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.GenericParameterReference;

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule )
            => targetModule == this.module ? this : GetInstance( targetModule, this.Ordinal, this.Kind );

        /// <summary>
        /// Gets the argument that <paramref name="genericMap"/> binds to the current parameter, or the current parameter
        /// when the map binds none.
        /// </summary>
        public override ITypeSignature MapGenericArguments( GenericMap genericMap )
        {
            if ( this.Kind == GenericParameterKind.Type )
            {
                // When the map binds fewer parameters of this kind than the ordinal needs, the
                // reference stays unbound and returns itself; for example, !2 under a map with two
                // type arguments stays !2.
                return this.Ordinal < genericMap.GenericTypeParameterCount ? genericMap.GetGenericTypeParameter( this.Ordinal ) : this;
            }

            return this.Ordinal < genericMap.GenericMethodParameterCount ? genericMap.GetGenericMethodParameter( this.Ordinal ) : this;
        }

        /// <summary>
        /// This is always true, because a parameter reference is itself an unbound generic
        /// argument.
        /// </summary>
        public override bool ContainsGenericArguments() => true;

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Type[] arguments = this.Kind == GenericParameterKind.Type ? genericTypeArguments : genericMethodArguments;
            // Returns null instead of throwing when the matching array is null or too short.
            return arguments != null && this.Ordinal < arguments.Length ? arguments[this.Ordinal] : null;
        }

        /// <summary>
        /// Unknown without the generic context.
        /// </summary>
        public override bool? IsValueTypeSafe() => null;

        public override bool IsSealed => false;

        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default ) => null;

        /// <summary>
        /// Any IGenericParameter with the same kind and ordinal counts as equal, whatever the
        /// binding options.
        /// </summary>
        internal override bool Equals( ITypeSignature reference, BindingOptions options )
            => reference is IGenericParameter other && other.Kind == this.Kind && other.Ordinal == this.Ordinal;

        /// <summary>
        /// The kind goes into the upper 16 bits and the ordinal into the lower ones; for example,
        /// ordinal 3 of a kind whose numeric value is 1 hashes to 0x10003.
        /// </summary>
        public override int GetCanonicalHashCode() => GetCanonicalHashCode( this.Kind, this.Ordinal );

        /// <summary>
        /// Hash of a generic parameter (reference or declaration) of the given kind and ordinal.
        /// </summary>
        internal static int GetCanonicalHashCode( GenericParameterKind kind, int ordinal ) => ( (int) kind << 16 ) ^ ordinal;

        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            ITypeSignature mapped = this.MapGenericArguments( genericMap );
            // When the map binds the parameter to a concrete type, that type's own distance is the
            // answer. A binding to another generic parameter falls through, and the rules below
            // then apply to this parameter, not to the bound one.
            if ( !ReferenceEquals( mapped, this ) && !( mapped is IGenericParameter ) )
            {
                return ((ITypeSignatureInternal) mapped.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance ))
                    .GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
            }

            // A collector that accepts the pair records it as a constraint, and the parameter then
            // counts as assignable at distance 0.
            if ( genericConstraintCollector != null && genericConstraintCollector.TryAddConstraint( this, baseType ) )
            {
                return 0;
            }

            if ( this.Equals( baseType, BindingOptions.Default ) )
            {
                return 0;
            }

            // Unless equality is required, any parameter reaches object at distance 1; every other
            // case returns -1, meaning not assignable.
            if ( ( options & IsAssignableToOptions.RequiresEquality ) == 0 &&
                 baseType is IntrinsicTypeSignature intrinsic && intrinsic.IntrinsicType == IntrinsicType.Object )
            {
                return 1;
            }

            return -1;
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // Ordinal and documentation-id names use backticks (`0, ``0); all other names use the
            // IL style (!0, !!0).
            if ( ( options & ( ReflectionNameOptions.UseOrdinalsForGenerics | ReflectionNameOptions.XmlDoc ) ) != 0 )
            {
                stringBuilder.Append( this.Kind == GenericParameterKind.Type ? "`" : "``" );
            }
            else
            {
                stringBuilder.Append( this.Kind == GenericParameterKind.Type ? "!" : "!!" );
            }

            stringBuilder.Append( this.Ordinal );
        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The element type byte tells a type parameter from a method parameter, and the
            // ordinal follows as a compressed unsigned integer.
            bufferWriter.WriteByte( (byte) ( this.Kind == GenericParameterKind.Type ? CorElementType.GenericTypeParameter : CorElementType.GenericMethodParameter ) );
            bufferWriter.WriteCompressedUInt32( this.Ordinal );
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            writer.WriteRaw( this.Kind == GenericParameterKind.Type ? "!" : "!!" );
            writer.WriteInteger( this.Ordinal, IntegerFormat.Decimal );
        }
    }
}
