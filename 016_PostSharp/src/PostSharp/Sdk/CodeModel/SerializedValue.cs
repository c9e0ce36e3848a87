#region Using Directives

using PostSharp.Sdk.Buffers;
using System;

#endregion

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a serialized value.
    /// </summary>
    public sealed class SerializedValue
    {
        /// <summary>
        /// The type decides how the value is inflated, emitted, written, compared, hashed and
        /// cloned.
        /// </summary>
        private SerializationType type;
        private object value;

        /// <summary>
        /// Initializes a new <see cref="SerializedValue"/>.
        /// </summary>
        /// <param name="type">Type of the value.</param>
        /// <param name="value">Serialized value itself.</param>
        public SerializedValue( SerializationType type, object value )
        {
            // Routed through Set so both fields are always assigned together.
            this.Set( type, value );
        }

        /// <summary>
        /// Gets the type or the value.
        /// </summary>
        public SerializationType Type => this.type;

        /// <summary>
        /// Gets the serialized value itself.
        /// </summary>
        public object Value => this.value;

        /// <summary>
        /// Modifies this <see cref="SerializedValue"/> instance.
        /// </summary>
        /// <param name="type">Type of the value.</param>
        /// <param name="value">Serialized value itself.</param>
        public void Set( SerializationType type, object value )
        {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// Returns a value inflated by using reflection.
        /// </summary>
        /// <param name="bindingOptions">Binding options.</param>
        /// <returns>Inflated value.</returns>
        public object GetRuntimeValue( SerializedValueBindingOptions bindingOptions )
        {
            return this.type.GetRuntimeValue( this.value, bindingOptions );
        }

        /// <summary>
        /// Returns a value inflated by using reflection.
        /// </summary>
        /// <returns>Inflated value.</returns>
        public object GetRuntimeValue()
        {
            return this.type.GetRuntimeValue( this.value, SerializedValueBindingOptions.None );
        }

        internal void Emit( DescriptionWriter writer, SerializationContext context )
        {
            this.type.Emit( this.value, writer, context );
        }

        internal void ResolveReferences( DescriptionWriter writer )
        {
            // Only the type takes part here; the value is not used.
            this.type.ResolveReferences( writer );
        }

        /// <summary>
        /// Emits the instructions necessary to load this value onto the stack.
        /// </summary>
        /// <param name="writer">Instruction writer.</param>
        public void EmitLoadValue( BaseInstructionWriter writer )
        {
            this.type.EmitLoadValue( this.value, writer );
        }

        internal void SerializeTo( BufferWriter writer )
        {
            this.type.WriteBuffer( this.value, writer );
        }

        internal bool IsEquivalentTo( SerializedValue other )
        {
            // Types are compared first; the values are compared only when the types match, using
            // that type's rules. other must not be null.
            return ((this.type.IsCanonicalEqual( other.type )) && (this.type.IsCanonicalEqual( this.value, other.value )));
        }

        /// <summary>
        /// Calculates the hash code in a canonical way (same values get same hash codes).
        /// </summary>
        /// <returns>A hash code.</returns>
        public int GetCanonicalHashCode()
        {
            // Only the value feeds the hash, through the type's rules; the type itself is not
            // mixed in.
            return this.type.GetCanonicalHashCode( this.value );
        }

        /// <inherit/>
        public override string ToString()
        {
            // A null value prints as "nullref" instead of throwing.
            if ( this.value != null ) return this.value.ToString();
            else return "nullref";
        }

        /// <summary>
        /// Translates the current <see cref="SerializedValue"/> into a new <see cref="ModuleDeclaration"/>.
        /// </summary>
        /// <param name="module">The destination <see cref="ModuleDeclaration"/>.</param>
        /// <returns>The new <see cref="SerializedValue"/>.</returns>
        public SerializedValue Translate( ModuleDeclaration module )
        {
            // Reference comparison. When the type already belongs to the target module, the same
            // instance is returned, not a copy, so a later Set on the result also changes the
            // original.
            if ( !ReferenceEquals( this.type.Module, module ) )
            {
                return this.Clone( module );
            }
            else
            {
                return this;
            }
        }

        /// <summary>
        /// Clones the current <see cref="SerializedValue"/> into a new <see cref="ModuleDeclaration"/>.
        /// </summary>
        /// <param name="targetModule">The destination <see cref="ModuleDeclaration"/>.</param>
        /// <returns>The new <see cref="SerializedValue"/>.</returns>
        public SerializedValue Clone( ModuleDeclaration targetModule )
        {
            // The value is cloned by the source type's rules, while the new value gets the type
            // translated into the target module.
            return new SerializedValue( this.type.Translate( targetModule ),
                                        this.type.Clone( targetModule, this.value ) );
        }


        /// <summary>
        /// Gets a <see cref="SerializedValue"/> for a given value of a given type.
        /// </summary>
        /// <param name="typeSignature">Type of the value.</param>
        /// <param name="value">Value.</param>
        /// <returns></returns>
        public static SerializedValue GetValue( ITypeSignature typeSignature, object value )
        {
            SerializationType serializationType = SerializationType.GetSerializationType( typeSignature );
            return new SerializedValue( serializationType, value );
        }
    }
}
