using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A value stored in metadata (custom attribute argument, constant) with its <see cref="SerializationType"/>.
    /// </summary>
    public sealed partial class SerializedValue
    {
        public SerializedValue( SerializationType type, object value )
        {
            this.Type = type ?? throw new ArgumentNullException( nameof(type) );
            type.ValidateValue( value );
            this.Value = value;
        }

        public SerializationType Type { get; }

        /// <summary>
        /// Gets the value in its serialized form (a primitive, a string, an <see cref="ITypeSignature"/>, an array of
        /// those, or a <see cref="SerializedValue"/> for a boxed value).
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Gets the serialized value of <paramref name="value"/> (in its serialized form) of type <paramref name="typeSignature"/>.
        /// </summary>
        public static SerializedValue GetValue( ITypeSignature typeSignature, object value )
            => new SerializedValue( SerializationType.GetSerializationType( typeSignature ), value );

        public object GetRuntimeValue( SerializedValueBindingOptions bindingOptions = SerializedValueBindingOptions.None )
            => this.Type.ToRuntimeValue( this.Value, bindingOptions );

        public void EmitLoadValue( BaseInstructionWriter writer ) => this.Type.EmitLoadValue( this.Value, writer );

        internal void WriteValue( BufferWriter writer, MetadataDeclarationMapping mapping ) => this.Type.WriteValue( this.Value, writer, mapping );

        internal void WriteILValue( ILWriter writer, WriteSerializedValueMode mode ) => this.Type.WriteILValue( this.Value, writer, mode );

        /// <summary>
        /// Gets the value with its type (and the types it holds) in <paramref name="module"/>.
        /// </summary>
        public SerializedValue Translate( ModuleDeclaration module )
        {
            if ( ReferenceEquals( this.Type.Module, module ) )
            {
                return this;
            }

            return new SerializedValue( this.Type.Translate( module ), TranslateValue( this.Value, module ) );
        }

        internal static object TranslateValue( object value, ModuleDeclaration module )
        {
            switch ( value )
            {
                case ITypeSignature type:
                    return type.TranslateType( module );

                case SerializedValue boxed:
                    return boxed.Translate( module );

                case object[] array:
                {
                    object[] translated = new object[array.Length];
                    for ( int i = 0; i < array.Length; i++ )
                    {
                        translated[i] = TranslateValue( array[i], module );
                    }

                    return translated;
                }

                default:
                    return value;
            }
        }

        internal bool IsEquivalentTo( SerializedValue other )
            => other != null && this.Type.Equals( other.Type ) && this.Type.AreValuesEqual( this.Value, other.Value );

        public int GetCanonicalHashCode() => this.Type.GetValueHashCode( this.Value );

        public override bool Equals( object obj ) => obj is SerializedValue other && this.IsEquivalentTo( other );

        public override int GetHashCode() => this.GetCanonicalHashCode();

        public override string ToString()
        {
            switch ( this.Value )
            {
                case null:
                    return "null";
                case string s:
                    return "\"" + s + "\"";
                case object[] array:
                    return "[" + string.Join( ", ", Array.ConvertAll( array, v => v?.ToString() ?? "null" ) ) + "]";
                default:
                    return this.Value.ToString();
            }
        }
    }
}
