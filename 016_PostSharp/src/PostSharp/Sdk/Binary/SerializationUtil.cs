/*
 * Produces the ECMA-335 custom attribute blob for a declaration. A stored original serialization
 * is returned unchanged; otherwise the 0x0001 prolog, each constructor argument value, a 16-bit
 * count of named arguments and then each named argument are written into a ManagedBufferWriter.
 * SerializeNamedValue writes one named argument as the FIELD (0x53) or PROPERTY (0x54) tag,
 * followed by its type, its UTF-8 length-prefixed name and its value.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    internal static class SerializationUtil
    {
        public static IBuffer SerializeCustomAttribute( CustomAttributeDeclaration customAttribute )
        {
            if ( !customAttribute.OriginalSerialization.IsVoid )
            {
                return customAttribute.OriginalSerialization;
            }

            using ( ManagedBufferWriter writer = new ManagedBufferWriter() )
            {
                writer.Reserve( 0x100 );

                // Prolog
                writer.WriteInt16( 0x0001 );
                

                // Constructor arguments
                foreach ( MemberValuePair arg in customAttribute.ConstructorArguments )
                {
                    arg.Value.WriteValue( writer );
                }

                // Fields and properties
                writer.WriteInt16( (short) customAttribute.NamedArguments.Count );

                foreach ( MemberValuePair pair in customAttribute.NamedArguments )
                {
                    SerializeNamedValue( writer, pair, ReflectionNameOptions.UseAssemblyName | ReflectionNameOptions.IgnoreGenericTypeDefParameters | ReflectionNameOptions.SerializedValue | ReflectionNameOptions.UseAssemblyNameForTypeRefOnly );
                }

                // The bytes are copied into a managed array before the using block disposes the
                // writer's pooled segments.
                return new ManagedBuffer(writer.ToArray());
            }
        }

        public static void SerializeNamedValue( BufferWriter writer, MemberValuePair pair, ReflectionNameOptions options )
        {
            if ( pair.MemberKind == MemberKind.Field )
            {
                // FIELD
                writer.WriteByte( 0x53 );
            }
            else
            {
                // PROPERTY
                writer.WriteByte( 0x54 );
            }

            // The caller's options decide how type names inside the type encoding are written.
            pair.Value.Type.WriteType( writer, options );
            writer.WritePrefixedString( pair.MemberName, System.Text.Encoding.UTF8 );
            pair.Value.WriteValue( writer );
        }
    }
}
