/*
 * Holds the decoded fields of an LPArray descriptor, such as those built by
 * MarshalType.ReadMarshalType. It can write them back to a blob, render them as text, and compare
 * and hash them. Absent indexes are stored as -1 and the neutral multiplier as 1. SerializeTo
 * relies on these same defaults to decide how many trailing fields to emit.
 */
#pragma warning disable 1591

using System.Runtime.InteropServices;
namespace PostSharp.Sdk.CodeModel.MarshalTypes
{
    /// <summary>
    /// Marshalling type for arrays (<see cref="UnmanagedType.LPArray"/>).
    /// </summary>
    public sealed class ArrayMarshalType : MarshalType
    {
        /// <summary>
        /// Marks an element type that was not given. AppendDescription then omits the element part
        /// and prints only the bracketed size.
        /// </summary>
        public const UnmanagedType UnknownElementType = (UnmanagedType) 80;

        private readonly UnmanagedType elementType;
        private readonly int additionalSize;
        private readonly int arraySizeParameterIndex;
        private readonly int sizeMultiplier;
        private readonly int iidParameter;

        public ArrayMarshalType(UnmanagedType elementType, int arraySizeParameterIndex, int additionalSize, int sizeMultiplier, int iidParameter)
        {
            this.elementType = elementType;
            this.additionalSize = additionalSize;
            this.sizeMultiplier = sizeMultiplier;
            this.iidParameter = iidParameter;
            this.arraySizeParameterIndex = arraySizeParameterIndex;
        }

        public UnmanagedType ElementType
        {
            get { return this.elementType; }
        }

        public int AdditionalSize
        {
            get { return this.additionalSize;}
        }

        public int SizeMultiplier
        {
            get { return this.sizeMultiplier; }
        }

        public int ArraySizeParameterIndex
        {
            get { return arraySizeParameterIndex; }
        }


        /// <summary>
        /// Examples: additionalSize 4 with index 2 gives "[4+2]"; additionalSize 0 with index 1
        /// gives "[+1]"; additionalSize 4 with index 0 gives "[4]"; neither set gives "[]".
        /// </summary>
        internal override void AppendDescription(DescriptionWriter stringBuilder)
        {
            if (elementType != UnknownElementType)
                IntrinsicMarshalType.AppendDescription( elementType, this.iidParameter, stringBuilder);
            stringBuilder.Append('[');
            if (additionalSize > 0)
                stringBuilder.Append(additionalSize, DescriptionFormat.Default);
            if ( arraySizeParameterIndex != -1 )
            {
                // A zero index is not printed when a constant size is already shown.
                if ( additionalSize <= 0 || arraySizeParameterIndex != 0 )
                {
                    stringBuilder.Append( '+' );
                    stringBuilder.Append( arraySizeParameterIndex, DescriptionFormat.Default );
                }
            }
            stringBuilder.Append(']');
        }

        internal override void SerializeTo( Buffers.BufferWriter bufferWriter )
        {
            bufferWriter.WriteByte( (byte) UnmanagedType.LPArray );
            bufferWriter.WriteByte( (byte) this.elementType );

            // Bit 1 is iid, 2 the size index, 4 the additional size and 8 the multiplier. After
            // the iid bit is shifted off, each positional field is written while any higher bit
            // remains. Example: iid -1, index 2, size 0, multiplier 1 gives n = 2, and only the
            // index is written.
            int n = 0;

            if ( this.iidParameter != -1)
            {
                n |= 1;
            }

            if ( this.arraySizeParameterIndex != -1 )
                n |= 2;

            if ( this.additionalSize != 0 )
                n |= 4;

            if ( this.sizeMultiplier != 1 )
                n |= 8;
            
            if ( n != 0 )
            {
                // The iid is written only if its own bit is set. The later fields are positional,
                // so one written field forces all earlier positional fields out as well, even when
                // they hold defaults.
                if ( ( n & 1 ) != 0 )
                    bufferWriter.WriteCompressedInteger( iidParameter );
                n >>= 1;
            }
            
            if ( n != 0 )
                bufferWriter.WriteCompressedInteger( this.arraySizeParameterIndex );
            n >>= 1;
            
            if ( n != 0 )
                bufferWriter.WriteCompressedInteger( this.additionalSize );                    
            n >>= 1;
            
            if ( n != 0 )
                bufferWriter.WriteCompressedInteger( this.sizeMultiplier );          
        }

        internal override bool IsEquivalentTo(MarshalType obj)
        {
            ArrayMarshalType other = obj as ArrayMarshalType;

            if (other == null)
                return false;

            // Every stored field must match, and an instance of any other marshal class is never
            // equivalent.
            return this.additionalSize == other.additionalSize
                && this.arraySizeParameterIndex == other.arraySizeParameterIndex
                && this.elementType == other.elementType
                && this.iidParameter == other.iidParameter
                && this.sizeMultiplier == other.sizeMultiplier;

        }

        public override int GetCanonicalHashCode()
        {
            // Seeding with LPArray and mixing in every field compared by IsEquivalentTo makes
            // equivalent instances hash alike.
            int hashCode = (int) UnmanagedType.LPArray;
            HashCombiner.Combine(ref hashCode, (int) this.elementType);
            HashCombiner.Combine(ref hashCode, this.additionalSize);
            HashCombiner.Combine(ref hashCode, this.arraySizeParameterIndex);
            HashCombiner.Combine(ref hashCode, (int)this.elementType);
            HashCombiner.Combine(ref hashCode, this.iidParameter);
            HashCombiner.Combine(ref hashCode, this.sizeMultiplier);
            return hashCode;
        }
    }
}
