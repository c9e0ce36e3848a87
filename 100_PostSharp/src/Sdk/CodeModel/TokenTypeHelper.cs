using System.Runtime.CompilerServices;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Sdk.CodeModel
{
    internal static class TokenTypeHelper
    {
        // High byte of TokenType enum values IS the metadata table ordinal.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static MetadataTableOrdinal ToOrdinal(this TokenType tokenType) =>
            (MetadataTableOrdinal)((int)tokenType >>> 24);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToOrdinalInt32(this TokenType tokenType) =>
            (int)tokenType >> 24;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TokenType ToTokenType(this MetadataTableOrdinal ordinal) =>
            (TokenType)((int)ordinal << 24);

        /// <summary>
        /// Converts a metadata table ordinal (high byte of a metadata token) to a <see cref="TokenType"/>.
        /// Prefer <see cref="ToTokenType(MetadataTableOrdinal)"/> when the ordinal is already a <see cref="MetadataTableOrdinal"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TokenType FromOrdinal(int ordinal) =>
            (TokenType)(ordinal << 24);
    }
}
