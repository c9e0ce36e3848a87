/*
 * Header placed directly before each record's payload, holding the kind, extension count, a packed
 * attribute word and the payload size. HeaderToRecord and RecordToHeader step one header size in
 * either direction. GetTotalSize adds the header, the payload padded to 8 bytes and, for
 * extensible records, a trailing reference slot located by GetExtension.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal unsafe struct RecordHeader
    {
        public RecordKind RecordKind;
        public byte ExtensionCount;

        private RecordAttributes attributes;

        public int RecordSize;

        public static RecordReference* GetExtension( RecordHeader* header )
        {
            if ( !header->IsExtensible )
            {
                return null;
            }

            return (RecordReference*) ( ( (byte*) header ) + RecordHeader.GetTotalSize( header->RecordSize, false ) );
        }

        public static void* HeaderToRecord( RecordHeader* header )
        {
            return header == null ? null : header + 1;
        }

        public static RecordHeader* RecordToHeader( void* record )
        {
            return record == null ? null : ( (RecordHeader*) record - 1 );
        }

        public bool IsExtensible
        {
            get => ( attributes & RecordAttributes.IsExtensible ) != 0;
            set
            {
                // Clears the extensible bit, then sets it again only when value is true, leaving
                // the other attribute bits unchanged.
                attributes = (RecordAttributes)( ( (short)attributes & ~(short)RecordAttributes.IsExtensible ) |
                                                  ( value ? (short)RecordAttributes.IsExtensible : (short)0 ) );
            }
        }

        public int RecordSubkind
        {
            // The low 8 bits of the attribute word hold the subkind; the setter keeps the upper
            // bits and ORs in the new value.
            get => ( (short)attributes ) & byte.MaxValue;
            set =>
                attributes = (RecordAttributes)
                    ( (short)( attributes & (RecordAttributes)~byte.MaxValue ) | (short)value );
        }

        public int TotalSize => GetTotalSize( this.RecordSize, this.IsExtensible );

        public static int GetTotalSize( int recordSize, bool includeFooter )
        {
            return sizeof(RecordHeader) + Align(recordSize) + (includeFooter ? sizeof(RecordReference) : 0);
        }

        internal static int Align( int value )
        {
            // Rounds up to a multiple of 8: 13 has padding 5 and becomes 16, while 16 stays 16.
            var padding = value % 8;
            return padding == 0 ? value : value + 8 - padding;
        }
    }
}
