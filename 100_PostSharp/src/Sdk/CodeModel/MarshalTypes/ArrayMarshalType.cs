using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Binding;
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.CodeModel.MarshalTypes
{
	/// <summary>
	/// Describes a mapping from the managed type 'Array' to the native data type
	/// 'LPArray', which is equivalent to the C-style array.
	/// </summary>
	public sealed class ArrayMarshalType : MarshalType
	{
		private readonly UnmanagedType elementType;
		private readonly int additionalSize;
		private readonly int arraySizeParameterIndex;
		private readonly int sizeMultiplier;
		private readonly int iidParameter;

		/// <summary>
		/// Value of the <see cref="ElementType"/> property signifying
		/// an unknown element type.
		/// </summary>
		public const UnmanagedType UnknownElementType = (UnmanagedType)0x50;

		/// <summary>
		/// Initializes a new <see cref="ArrayMarshalType"/> instance.
		/// </summary>
		/// <param name="elementType">Type of array element, or <see cref="ArrayMarshalType.UnknownElementType"/>
		/// to specify an unknown type.</param>
		/// <param name="arraySizeParameterIndex">Parameter index of a parameter passing the size of the array,
		/// or -1 if no size is specified.</param>
		/// <param name="additionalSize">Additional size count.</param>
		/// <param name="sizeMultiplier">Size multiplier.</param>
		/// <param name="iidParameter">Parameter index of a parameter passing the IID for COM interfaces.</param>
		public ArrayMarshalType( UnmanagedType elementType, int arraySizeParameterIndex, int additionalSize, int sizeMultiplier, int iidParameter )
		{
			this.elementType = elementType;
			this.additionalSize = additionalSize;
			this.sizeMultiplier = sizeMultiplier;
			this.iidParameter = iidParameter;
			this.arraySizeParameterIndex = arraySizeParameterIndex;
		}

		/// <summary>
		/// Gets element type.
		/// </summary>
		public UnmanagedType ElementType
		{
			get { return this.elementType; }
		}

		/// <summary>
		/// Gets additional size count.
		/// </summary>
		public int AdditionalSize
		{
			get { return this.additionalSize; }
		}

		/// <summary>
		/// Gets size multiplier.
		/// </summary>
		public int SizeMultiplier
		{
			get { return this.sizeMultiplier; }
		}

		/// <summary>
		/// Gets parameter index of a parameter containing the array size.
		/// </summary>
		public int ArraySizeParameterIndex
		{
			get { return this.arraySizeParameterIndex; }
		}

		/// <summary>
		/// Writes a reference to the current marshal type as expected by the <c>.marshal</c> directive.
		/// </summary>
		/// <param name="writer">IL writer.</param>
		internal override void WriteILReference( ILWriter writer )
		{
			// When the element type is unknown, nothing precedes the brackets, so only the size
			// part such as "[4]" is written.
			if (this.elementType != UnknownElementType)
			{
				IntrinsicMarshalType.WriteILReference( this.elementType, this.iidParameter, writer );
			}

			writer.WriteSymbol( '[' );
			if (this.additionalSize > 0)
			{
				writer.WriteInteger( (long)additionalSize, IntegerFormat.Decimal );
			}
			if (this.arraySizeParameterIndex != -1)
			{
				// Examples: additional size 4 with size parameter 2 gives "[4+2]"; additional size
				// 4 with parameter 0 gives "[4]"; no additional size with parameter 2 gives
				// "[+2]".
				if (!(this.additionalSize > 0 && this.arraySizeParameterIndex == 0))
				{
					writer.WriteSymbol( '+' );
					writer.WriteInteger( (long)this.arraySizeParameterIndex, IntegerFormat.Decimal );
				}
			}

			writer.WriteSymbol( ']' );
		}

		internal override void Write( BufferWriter writer )
		{
			writer.WriteByte( (byte)MarshalTypeTag.Array );
			writer.WriteByte( (byte)this.elementType );

			// Each flag marks a field that differs from its default: -1 for both parameter
			// indexes, 0 for the additional size, 1 for the multiplier.
			SignatureFlags flags = SignatureFlags.None;
			if (this.iidParameter != -1) flags |= SignatureFlags.IIdParameter;
			if (this.arraySizeParameterIndex != -1) flags |= SignatureFlags.ArraySizeParameter;
			if (this.additionalSize != 0) flags |= SignatureFlags.Additive;
			if (this.sizeMultiplier != 1) flags |= SignatureFlags.Flags;

			if (flags != 0)
			{
				if ((flags & SignatureFlags.IIdParameter) != 0) writer.WriteCompressedUInt32( this.iidParameter );
				flags = (SignatureFlags)((int)flags >> 1);
			}

			// Each shift drops the bit just handled, so a size field is written while its own flag
			// or any later flag remains. A later field therefore forces the earlier ones into the
			// blob, keeping the layout positional.
			if (flags != 0)
			{
				writer.WriteCompressedUInt32( this.arraySizeParameterIndex );
			}
			flags = (SignatureFlags)((int)flags >> 1);

			if (flags != 0)
			{
				writer.WriteCompressedUInt32( this.additionalSize );
			}
			flags = (SignatureFlags)((int)flags >> 1);

			if (flags != 0)
			{
				writer.WriteCompressedUInt32( this.sizeMultiplier );
			}
		}

		/// <summary>
		/// Compares all five fields; GetCanonicalHashCode must draw only on these fields so that
		/// equal instances hash alike.
		/// </summary>
		internal override bool Equals( MarshalType other )
		{
			ArrayMarshalType obj = other as ArrayMarshalType;
			if (obj == null) return false;

			return this.additionalSize == obj.additionalSize &&
			   this.arraySizeParameterIndex == obj.arraySizeParameterIndex &&
			   this.elementType == obj.elementType &&
			   this.iidParameter == obj.iidParameter &&
			   this.sizeMultiplier == obj.sizeMultiplier;
		}

		/// <summary>
		/// The bit order must match the order in which Write emits the fields, because Write
		/// consumes the flags by shifting right.
		/// </summary>
		enum SignatureFlags
		{
			None = 0x0,
			IIdParameter = 0x1,
			ArraySizeParameter = 0x2,
			Additive = 0x4,
			Flags = 0x8
		}

		public override int GetCanonicalHashCode()
		{
			int hashCode = (int)MarshalTypeTag.Array;
			HashCodeHelper.CombineHashCodes( ref hashCode, (int)this.elementType );
			HashCodeHelper.CombineHashCodes( ref hashCode, this.additionalSize );
			HashCodeHelper.CombineHashCodes( ref hashCode, this.arraySizeParameterIndex );
			HashCodeHelper.CombineHashCodes( ref hashCode, (int)this.elementType );
			HashCodeHelper.CombineHashCodes( ref hashCode, this.iidParameter );
			HashCodeHelper.CombineHashCodes( ref hashCode, this.sizeMultiplier );
			return hashCode;
		}
	}
}
