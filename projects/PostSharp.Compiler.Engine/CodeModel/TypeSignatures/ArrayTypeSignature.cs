/*
 * Represents array types as a signature over an element type. A null dimension array means a
 * single-dimensional zero-based vector (T[]). Otherwise it holds one ArrayDimension of optional
 * bounds per rank. Each operation branches on that null: equality and hashing, assignment
 * distance, reflection and documentation names, the binary signature blob and IL text. Operations
 * that change the element type rebuild the array around the new element and keep the same
 * dimensions.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// Bounds of one dimension of a multi-dimensional array; the default value leaves both unspecified.
    /// </summary>
    public struct ArrayDimension : IEquatable<ArrayDimension>
    {
        /// <summary>
        /// Either value may be null, meaning that bound is not specified.
        /// </summary>
        public ArrayDimension( int? lowerBound, int? size )
        {
            this.LowerBound = lowerBound;
            this.Size = size;
        }

        public int? LowerBound { get; }

        public int? Size { get; }

        public bool Equals( ArrayDimension other ) => this.LowerBound == other.LowerBound && this.Size == other.Size;

        public override bool Equals( object obj ) => obj is ArrayDimension other && this.Equals( other );

        /// <summary>
        /// Example: lower bound 0 and size 5 give 0 ^ (5 &lt;&lt; 8) = 1280. A default dimension
        /// gives -1 ^ -256 = 255.
        /// </summary>
        public override int GetHashCode() => ( this.LowerBound ?? -1 ) ^ ( ( this.Size ?? -1 ) << 8 );
    }

    /// <summary>
    /// An array: single-dimensional and zero-based (<c>T[]</c>) or with dimensions (<c>T[,]</c>).
    /// </summary>
    public sealed class ArrayTypeSignature : TypeSignature
    {
        /// <summary>
        /// Null for T[]; otherwise non-empty, because the constructor rejects an empty array. The
        /// caller's array reference is kept.
        /// </summary>
        private readonly ArrayDimension[] dimensions;

        /// <summary>
        /// Creates a single-dimensional zero-based array (<c>T[]</c>).
        /// </summary>
        public ArrayTypeSignature( ITypeSignature elementType ) : base( elementType )
        {
        }

        /// <summary>
        /// Creates an array with the given dimensions (<c>T[,]</c> for two default dimensions).
        /// </summary>
        public ArrayTypeSignature( ITypeSignature elementType, ArrayDimension[] dimensions ) : base( elementType )
        {
            // Rejecting an empty array keeps null as the only way to mean a vector.
            if ( dimensions == null || dimensions.Length == 0 )
            {
                throw new ArgumentException( "An array has at least one dimension.", nameof(dimensions) );
            }

            this.dimensions = dimensions;
        }

        /// <summary>
        /// Gets whether the array is single-dimensional and zero-based (<c>T[]</c>).
        /// </summary>
        public bool IsSzArray => this.dimensions == null;

        /// <summary>
        /// Both T[] and a one-dimension T[*] report rank 1. Only IsSzArray tells them apart.
        /// </summary>
        public int Rank => this.dimensions?.Length ?? 1;

        /// <summary>
        /// A vector ignores the index and reports lower bound 0 with an unspecified size.
        /// </summary>
        public ArrayDimension GetDimension( int index ) => this.dimensions == null ? new ArrayDimension( 0, null ) : this.dimensions[index];

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.Array;

        private ArrayTypeSignature With( ITypeSignature elementType )
        {
            // When the element is unchanged, the same instance is returned and nothing is
            // allocated.
            if ( ReferenceEquals( elementType, this.ElementType ) )
            {
                return this;
            }

            return this.dimensions == null ? new ArrayTypeSignature( elementType ) : new ArrayTypeSignature( elementType, this.dimensions );
        }

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule ) => this.With( this.ElementType.TranslateType( targetModule ) );

        public override ITypeSignature MapGenericArguments( GenericMap genericMap ) => this.With( this.ElementType.MapGenericArguments( genericMap ) );

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Type elementType = this.ElementType.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
            if ( elementType == null )
            {
                return null;
            }

            // Reflection's MakeArrayType(1) yields T[*], not T[], so vectors need the overload
            // without a rank. Bounds are not carried into the Type.
            return this.dimensions == null ? elementType.MakeArrayType() : elementType.MakeArrayType( this.dimensions.Length );
        }

        /// <summary>
        /// An array is always a reference type, whatever its element.
        /// </summary>
        public override bool? IsValueTypeSafe() => false;

        /// <summary>
        /// Arrays derive from <c>System.Array</c>.
        /// </summary>
        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
        {
            // With no module, or when System.Array cannot be found, the result is null.
            ITypeSignature arrayType = this.Module?.FindType( typeof(Array), bindingOptions );
            return arrayType?.GetTypeDefinition( bindingOptions );
        }

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
        {
            if ( !( reference is ArrayTypeSignature other ) )
            {
                // A type specification is compared through the signature it wraps.
                return reference is TypeSpecDeclaration typeSpec && this.Equals( typeSpec.Signature, options );
            }

            // T[] and T[*] have the same rank, so the shape check is needed too.
            if ( this.Rank != other.Rank || this.IsSzArray != other.IsSzArray )
            {
                return false;
            }

            // After the checks above, other.dimensions is also non-null and has the same length.
            if ( this.dimensions != null )
            {
                for ( int i = 0; i < this.dimensions.Length; i++ )
                {
                    if ( !this.dimensions[i].Equals( other.dimensions[i] ) )
                    {
                        return false;
                    }
                }
            }

            return TypeEquals( this.ElementType, other.ElementType, options );
        }

        /// <summary>
        /// Only the rank enters the hash, not the bounds. Arrays that Equals accepts therefore
        /// always hash alike.
        /// </summary>
        public override int GetCanonicalHashCode() => CombineHashCodes( this.ElementType.GetCanonicalHashCode(), 0x1d + this.Rank );

        /// <summary>
        /// An array goes to an equal array, to an array of a base element type (reference elements, covariance), to
        /// <c>System.Array</c> and its bases and interfaces.
        /// </summary>
        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            // Set first so every return path below has assigned it.
            derivedGenericMap = genericMap;

            if ( baseType is ArrayTypeSignature baseArray )
            {
                if ( baseArray.Rank != this.Rank || baseArray.IsSzArray != this.IsSzArray )
                {
                    return -1;
                }

                ITypeSignatureInternal elementType = (ITypeSignatureInternal) this.ElementType.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );
                ITypeSignature baseElementType = baseArray.ElementType.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );

                // An element that may be a value type (true or null) makes the array invariant.
                // The element distance must then be exactly 0, and the result is 0 or -1.
                if ( elementType.IsValueTypeSafe() != false || ( options & IsAssignableToOptions.RequiresEquality ) != 0 )
                {
                    // Value-type elements are invariant.
                    return elementType.GetAssignmentDistance( baseElementType, genericMap, options | IsAssignableToOptions.RequiresEquality,
                                                              genericConstraintCollector, out derivedGenericMap ) == 0
                        ? 0
                        : -1;
                }

                // Reference elements are covariant, and the element's distance is returned as is.
                // NoAutoBoxing keeps a boxing conversion of the element from counting.
                return elementType.GetAssignmentDistance( baseElementType, genericMap, options | IsAssignableToOptions.NoAutoBoxing,
                                                          genericConstraintCollector, out derivedGenericMap );
            }

            // Under RequiresEquality, only another array can match.
            if ( ( options & IsAssignableToOptions.RequiresEquality ) != 0 )
            {
                return -1;
            }

            // Otherwise the array reaches base types through System.Array.
            TypeDefDeclaration arrayType = this.GetTypeDefinition();
            if ( arrayType == null )
            {
                return -1;
            }

            int distance = ((ITypeSignatureInternal) (ITypeSignature) arrayType).GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector,
                                                                                      out derivedGenericMap );
            // One step is added for array to System.Array. If System.Array's distance to itself is
            // 0, int[] to System.Array gives 1.
            return distance < 0 ? -1 : distance + 1;
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // Context bits apply only to the outer name, so they are cleared for the element.
            this.ElementType.WriteReflectionName( stringBuilder, options & ~ReflectionNameOptions.ContextMask, mapper );
            stringBuilder.Append( '[' );

            if ( this.dimensions != null )
            {
                bool xmlDoc = ( options & ReflectionNameOptions.XmlDoc ) != 0;
                for ( int i = 0; i < this.dimensions.Length; i++ )
                {
                    if ( i > 0 )
                    {
                        stringBuilder.Append( ',' );
                    }

                    if ( xmlDoc )
                    {
                        // Documentation ids write each dimension as lowerbound:size.
                        ArrayDimension dimension = this.dimensions[i];
                        // A dimension with no bounds writes nothing, giving [,]. Lower 0 with size
                        // 5 writes "0:5", size 5 alone also writes "0:5", and lower 1 alone writes
                        // "1:".
                        if ( dimension.LowerBound.HasValue || dimension.Size.HasValue )
                        {
                            stringBuilder.Append( dimension.LowerBound ?? 0 );
                            stringBuilder.Append( ':' );
                            if ( dimension.Size.HasValue )
                            {
                                stringBuilder.Append( dimension.Size.Value );
                            }
                        }
                    }
                }

                if ( this.dimensions.Length == 1 && ( options & ReflectionNameOptions.XmlDoc ) == 0 )
                {
                    // A single-dimensional array that is no vector is named T[*].
                    stringBuilder.Append( '*' );
                }
            }

            stringBuilder.Append( ']' );
        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            if ( this.dimensions == null )
            {
                // A vector is encoded as the SZARRAY byte followed by the element type.
                bufferWriter.WriteByte( (byte) CorElementType.SzArray );
                WriteType( this.ElementType, bufferWriter, moduleWriter );
                return;
            }

            // A general array follows the ECMA-335 ArrayShape layout: rank, the count of sizes,
            // the sizes, the count of lower bounds, then the lower bounds.
            bufferWriter.WriteByte( (byte) CorElementType.Array );
            WriteType( this.ElementType, bufferWriter, moduleWriter );
            bufferWriter.WriteCompressedUInt32( this.dimensions.Length );

            // Each count ends at the last dimension that has a value, so earlier gaps are written
            // as 0. Dimensions (none) and (size 3) give sizeCount 2, sizes 0 and 3, and
            // lowerBoundCount 0.
            int sizeCount = 0;
            int lowerBoundCount = 0;
            for ( int i = 0; i < this.dimensions.Length; i++ )
            {
                if ( this.dimensions[i].Size.HasValue )
                {
                    sizeCount = i + 1;
                }

                if ( this.dimensions[i].LowerBound.HasValue )
                {
                    lowerBoundCount = i + 1;
                }
            }

            bufferWriter.WriteCompressedUInt32( sizeCount );
            for ( int i = 0; i < sizeCount; i++ )
            {
                bufferWriter.WriteCompressedUInt32( this.dimensions[i].Size ?? 0 );
            }

            bufferWriter.WriteCompressedUInt32( lowerBoundCount );
            for ( int i = 0; i < lowerBoundCount; i++ )
            {
                // Lower bounds may be negative, so they use the signed compressed form.
                bufferWriter.WriteCompressedInt32( this.dimensions[i].LowerBound ?? 0 );
            }
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            this.InternalElementType.WriteILReference( writer, genericMap, options );
            writer.WriteSymbol( '[' );

            if ( this.dimensions != null )
            {
                for ( int i = 0; i < this.dimensions.Length; i++ )
                {
                    if ( i > 0 )
                    {
                        writer.WriteSymbol( ',' );
                    }

                    ArrayDimension dimension = this.dimensions[i];
                    // IL writes lower...upper, where upper = lower + size - 1. Lower 1 with size 5
                    // gives "1...5", size 5 alone gives "5", and lower 1 alone gives "1...".
                    if ( dimension.LowerBound.HasValue )
                    {
                        writer.WriteInteger( dimension.LowerBound.Value, IntegerFormat.Decimal );
                        writer.WriteRaw( "..." );
                        if ( dimension.Size.HasValue )
                        {
                            writer.WriteInteger( dimension.LowerBound.Value + dimension.Size.Value - 1, IntegerFormat.Decimal );
                        }
                    }
                    else if ( dimension.Size.HasValue )
                    {
                        writer.WriteInteger( dimension.Size.Value, IntegerFormat.Decimal );
                    }
                }
            }

            writer.WriteSymbol( ']' );
        }
    }
}
