/*
 * Serializes annotation and custom attribute values into the custom attribute blob layout: a
 * prolog value of 1, the constructor argument values, a 16-bit count of named arguments, then each
 * named argument. When a custom attribute still carries its original serialization, those bytes
 * are reused instead of rebuilding the blob. The same serialization also feeds a hash code, so
 * values with identical blob bytes hash alike.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    internal static class SerializationUtil
    {
        /// <summary>
        /// Original bytes take priority, so the mapping is only used when the blob has to be
        /// rebuilt from the argument values.
        /// </summary>
        public static IManagedBuffer SerializeCustomAttribute(CustomAttributeDeclaration customAttribute, MetadataDeclarationMapping mapping)
        {
            if (!customAttribute.OriginalSerialization.IsNull)
                return customAttribute.OriginalSerialization.ToManagedBuffer();
            else
                return SerializeCustomAttribute((IAnnotationValue)customAttribute, mapping);
        }
        /// <summary>
        /// Gets a hash code for an annotation.
        /// </summary>
        public static int GetAnnotationValueHashCode(IAnnotationValue annotationValue)
        {
            // We want to generate the hash code directly from the binary serialization for performance reasons.
            using (IManagedBuffer buffer
                = ((annotationValue is CustomAttributeDeclaration ca) && !ca.OriginalSerialization.IsNull && !ContainsMetadataTokenValue(annotationValue)
                ? ca.OriginalSerialization.ToManagedBuffer()
                : SerializeCustomAttribute(annotationValue, null)))
            {
                // The hash comes from the serialized bytes through a BufferKey. Original bytes are
                // reused for hashing only when no argument holds a metadata token value. Otherwise
                // the value is serialized again with a null mapping. The using block disposes the
                // buffer once the hash is taken.
                BufferKey key = new BufferKey(buffer);
                return key.GetHashCode();
            }
        }

        /// <summary>
        /// True when any constructor argument or any named argument reports a metadata token value
        /// through its type.
        /// </summary>
        private static bool ContainsMetadataTokenValue(IAnnotationValue annotationValue)
        {
            return ContainsMetadataTokenValue(annotationValue.ConstructorArguments) || ContainsMetadataTokenValue(annotationValue.NamedArguments);
        }

        private static bool ContainsMetadataTokenValue(CodeModel.Collections.MemberValuePairCollection arguments)
        {
            return arguments.Any(a => a.Value.Type.ContainsMetadataTokenValue(a.Value));
        }

        /// <summary>
        /// Builds the blob from the argument values alone. The mapping is passed through to each
        /// value's WriteValue call and is null when called from the hash-code path.
        /// </summary>
        private static IManagedBuffer SerializeCustomAttribute(IAnnotationValue annotationValue, MetadataDeclarationMapping mapping)
        {
            using (SegmentedBufferWriter writer = new SegmentedBufferWriter())
            {
                // Reserves an initial 256 bytes; larger blobs simply grow the segmented writer.
                writer.Reserve(256);

                // Prolog.
                writer.WriteInt16(1);

                // Constructor arguments.
                foreach (MemberValuePair argument in annotationValue.ConstructorArguments)
                {
                    // Constructor arguments are written without a count, one value after another
                    // in collection order.
                    argument.Value.WriteValue(writer, mapping);
                }

                // Named arguments.
                writer.WriteInt16((short)annotationValue.NamedArguments.Count);
                foreach (MemberValuePair argument in annotationValue.NamedArguments)
                {
                    // Named arguments all use the same reflection-name options for their type
                    // names, including assembly names and square generic brackets.
                    SerializeNamedValue(writer, argument,
                        ReflectionNameOptions.UseAssemblyName | ReflectionNameOptions.SquareGenericBrackets |
                        ReflectionNameOptions.IgnoreGenericTypeDefParameters | ReflectionNameOptions.SerializedValue |
                        ReflectionNameOptions.UseAssemblyNameForTypeRefOnly,
                        mapping);
                }

                // The writer's content is copied out into a new ManagedBuffer before the using
                // block disposes the writer.
                return new ManagedBuffer(writer.ToArray());
            }
        }

        /// <summary>
        /// Serialize an IL named value.
        /// </summary>
        /// <param name="writer">BufferWriter into which bytes will be written.</param>
        /// <param name="pair">Named argument pair.</param>
        /// <param name="options">Name options.</param>
        /// <param name="mapping">Mapping of metadata declarations.</param>
        public static void SerializeNamedValue(BufferWriter writer, MemberValuePair pair, ReflectionNameOptions options, MetadataDeclarationMapping mapping)
        {
            // Any MemberKind other than Field is written as a property marker.
            writer.WriteByte(pair.MemberKind == MemberKind.Field ? (byte)0x53 : (byte)0x54); // FIELD | PROPERTY
            // A named argument is written in a fixed order: the kind byte, the value's type, the
            // UTF-8 length-prefixed member name, then the value itself.
            pair.Value.Type.WriteType(writer, options);
            writer.WritePrefixedString(pair.MemberName, System.Text.Encoding.UTF8); // SerString
            pair.Value.WriteValue(writer, mapping);
        }
    }
}
