/*
 * Packs a PE base-relocation entry into 16 bits: the top four bits hold the type and the low
 * twelve bits hold the offset within the page.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
    internal struct RelocationEntry
    {
        // 15 - 12 - Type
        // 11 - 0  - Offset (from beginning of page)
        private ushort typeAndOffset;

        public RelocationEntryType Type
        {
            get { return (RelocationEntryType) ( typeAndOffset >> 12 ); }
            set
            {
                // Each setter masks to keep the other field's bits; example: type 3 with offset
                // 0x123 packs to 0x3123.
                typeAndOffset = (ushort)
                    ( ( typeAndOffset & 0x0fff ) | ( ( ( (ushort) value ) << 12 ) ) );
            }
        }

        public uint Offset
        {
            get { return (uint) ( typeAndOffset & 0x0fff ); }
            set { typeAndOffset = (ushort) ( ( (uint) typeAndOffset & 0xf000 ) | (ushort) value ); }
        }
    }
}
