/*
 * Produces a custom attribute's binary blob. Existing serialized bytes are reused when present.
 * Otherwise a new blob is written: a prolog of 1, then the constructor argument values, a 16-bit
 * count of named arguments, and then each named argument.
 */
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

internal static class CustomAttributeSerializer
{
    public static IBuffer SerializeAttribute( CustomAttributeDeclaration declaration )
    {
        if ( declaration.GetOriginalSerialization().IsNull )
        {
            using ( var writer = new SegmentedBufferWriter() )
            {
                writer.Reserve( 256 );
                // The prolog value 1 always starts the blob.
                writer.WriteInt16( 1 );

                foreach ( MemberValuePair argument in declaration.ConstructorArguments )
                {
                    argument.Value.SerializeTo( writer );
                }

                writer.WriteInt16( (short)declaration.NamedArguments.Count );

                foreach ( MemberValuePair namedArgument in declaration.NamedArguments )
                {
                    WriteNamedArgument( writer, namedArgument, ReflectionNameOptions.UseAssemblyName | ReflectionNameOptions.SquareGenericBrackets | ReflectionNameOptions.IgnoreGenericTypeDefParameters | ReflectionNameOptions.SerializedValue | ReflectionNameOptions.UseAssemblyNameForTypeRefOnly );
                }

                return new ManagedBuffer( writer.ToArray() );
            }
        }
        else
        {
            // The stored bytes are returned as they are, without serializing the arguments again.
            return declaration.GetOriginalSerialization().ToBuffer();
        }
    }
    public static void WriteNamedArgument( BufferWriter stream, MemberValuePair memberValue, ReflectionNameOptions options )
    {
        // 'S' marks a field, and every other member kind is written as 'T'.
        stream.WriteByte( memberValue.MemberKind == MemberKind.Field ? (byte)'S' : (byte)'T' );
        // The value's type name goes before the member name, formatted with the caller's options.
        memberValue.Value.Type.WriteReflectionName( stream, options );
        stream.WritePrefixedString( memberValue.MemberName, Encoding.UTF8 );
        memberValue.Value.SerializeTo( stream );
    }

}
