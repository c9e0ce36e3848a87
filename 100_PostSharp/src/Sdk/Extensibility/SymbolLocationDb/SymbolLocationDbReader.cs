/*
 * Reads a binary database that maps documentation-comment ids of declarations to source locations,
 * held in an in-memory file image. The constructor validates a header made of a signature, one
 * skipped byte and a record count. The first lookup then scans every record once to build an
 * id-to-offset index. Each lookup seeks the shared BufferReader to a record's payload and reads
 * sequentially: the declaration's locations, then, for kinds that have them, a type-parameter
 * block followed by a parameter block. Because there is one cursor, calls must not interleave.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using System;
using System.Collections.Generic;
using System.Reflection;


namespace PostSharp.Sdk.Extensibility.SymbolLocationDb
{
    [Obfuscation( Exclude = true )]
    internal sealed class SymbolLocationDbReader : IDisposable
    {
        /// <summary>
        /// Holds where a record's payload begins, just after its id string, and the declaration
        /// kind, which decides which parameter blocks follow the payload.
        /// </summary>
        struct SymbolLocationRecordInfo
        {
            public readonly long Offset;

            public readonly SymbolLocationRecordKind RecordKind;

            public SymbolLocationRecordInfo( long offset, SymbolLocationRecordKind recordKind )
            {
                this.Offset = offset;
                this.RecordKind = recordKind;
            }
        }

        /// <summary>
        /// Expected value of the first Int32 in the file; any other value makes the constructor
        /// throw.
        /// </summary>
        private const int Signature = 19850703;

        private readonly LocalAllocFileImage allocFileImage;
        private readonly string fileName;
       
        /// <summary>
        /// Single cursor over the image. CreateIndex and every lookup move its Offset, so each read
        /// depends on the last seek.
        /// </summary>
        private BufferReader reader;
        private readonly int symbolCount;
        /// <summary>
        /// Built lazily on the first lookup and null until then.
        /// </summary>
        private Dictionary<string, SymbolLocationRecordInfo> index;

        public SymbolLocationDbReader(LocalAllocFileImage allocFileImage, string fileName)
        {
            this.allocFileImage = allocFileImage;
            this.fileName = fileName;
            
            // Header layout is an Int32 signature, one ignored byte, then an Int32 record count.
            // After these reads the cursor sits on the first record, which CreateIndex relies on
            // because it runs before any seek.
            this.reader = new BufferReader( this.allocFileImage.BaseAddress, (long) this.allocFileImage.Size );
            var signature = this.reader.ReadInt32();
            this.reader.ReadByte();
            this.symbolCount = this.reader.ReadInt32();

            if ( signature != Signature )
            {
                throw new SymbolLocationDbException("Invalid format signature in file " + this.fileName);
            }
        }

        /// <summary>
        /// Ensures the index exists, seeks to the record's payload and returns the declaration's
        /// own locations. It leaves the cursor just past them, so callers can go on to read the
        /// parameter blocks. Unknown ids throw rather than returning null.
        /// </summary>
        private FileLinePosition[] GetDeclarationLocations( string xmlDocId, out SymbolLocationRecordKind symbolLocationRecordKind )
        {
            if ( this.index == null )
            {
                this.CreateIndex();
            }

            SymbolLocationRecordInfo recordInfo;
            if ( !this.index!.TryGetValue( xmlDocId, out recordInfo ) )
            {
                throw new SymbolLocationDbException( "Location not found for symbol with id: " + xmlDocId + " in file " + this.fileName );
            }

            this.reader.Offset = recordInfo.Offset;

            symbolLocationRecordKind = recordInfo.RecordKind;
            return this.ReadLocations( xmlDocId );
        }
        


        /// <summary>
        /// Reads a UInt32 count N, then N location lists, one per parameter in ordinal order. A
        /// count of 0 yields an empty array, but every list read must hold at least one location or
        /// ReadLocations throws.
        /// </summary>
        private FileLinePosition[][] ReadParameterLocations( string xmlDocId )
        {
            var parameterCount = this.reader.ReadUInt32();
            var locations = new FileLinePosition[parameterCount][];

            for ( var i = 0; i < parameterCount; i++ )
            {
                locations[i] = this.ReadLocations( xmlDocId );
            }

            return locations;
        }

        /// <summary>
        /// Kinds whose record carries a type-parameter block right after the declaration's
        /// locations.
        /// </summary>
        private static bool HasTypeParameters( SymbolLocationRecordKind symbolLocationRecordKind )
        {
            // We will need to extend this list of necessary. In general, some declarations can have type parameters.
            return
                symbolLocationRecordKind == SymbolLocationRecordKind.Type
                || symbolLocationRecordKind == SymbolLocationRecordKind.Method
                || symbolLocationRecordKind == SymbolLocationRecordKind.Delegate;
        }

        /// <summary>
        /// Kinds whose record carries a parameter block. For Method and Delegate, this block comes
        /// after the type-parameter block.
        /// </summary>
        private static bool HasParameters( SymbolLocationRecordKind symbolLocationRecordKind )
        {
            // We will need to extend this list of necessary. In general, some declarations can have parameters.
            return
                symbolLocationRecordKind == SymbolLocationRecordKind.Method
                || symbolLocationRecordKind == SymbolLocationRecordKind.Property
                || symbolLocationRecordKind == SymbolLocationRecordKind.Delegate;
        }
        /// <summary>
        /// Location list layout is a UInt32 count, then, per entry, a length-prefixed UTF-16 path
        /// and four UInt32 values (start line, start character, end line, end character), each cast
        /// to int. A zero count is reported as a missing symbol.
        /// </summary>
        private FileLinePosition[] ReadLocations( string xmlDocId )
        {
            var locationCount = this.reader.ReadUInt32();
            if ( locationCount == 0 )
            {
                throw new SymbolLocationDbException( "Location not found for symbol with id: " + xmlDocId + " in file " + this.fileName );
            }

            var locations = new FileLinePosition[locationCount];

            for ( var i = 0; i < locationCount; i++ )
            {
                var fileName = this.reader.ReadPrefixedStringUtf16();
                var lineStart = this.reader.ReadUInt32();
                var characterStart = this.reader.ReadUInt32();
                var lineEnd = this.reader.ReadUInt32();
                var characterEnd = this.reader.ReadUInt32();

                locations[i] = new FileLinePosition( fileName, (int) lineStart, (int) characterStart, (int) lineEnd, (int) characterEnd );
            }

            return locations;
        }
        
        /// <summary>
        /// Walks symbolCount records from the cursor's current position. Each record starts with a
        /// UInt32 length measured from the record start (so the length includes itself), then a
        /// kind byte and the id string. The payload offset after the id is stored, and the cursor
        /// jumps to position + length, skipping the payload. For example, a record at offset 9 with
        /// length 120 puts the next record at offset 129. A duplicate id keeps the last record.
        /// </summary>
        private void CreateIndex()
        {
            this.index = new Dictionary<string, SymbolLocationRecordInfo>( this.symbolCount );

            for ( var i = 0; i < this.symbolCount; i++ )
            {
                var position = this.reader.Offset;

                var length = reader.ReadUInt32();

                var recordKind = (SymbolLocationRecordKind) this.reader.ReadByte();
                var key = this.reader.ReadPrefixedStringUtf16();
                this.index[key] = new SymbolLocationRecordInfo( this.reader.Offset, recordKind );

                this.reader.Offset = position + length;
            }
        }

        /// <summary>
        /// A null id is looked up under the key "GLOBAL".
        /// </summary>
        public FileLinePosition[] GetDeclarationLocations( string xmlDocId )
        {
            if ( xmlDocId == null )
            {
                xmlDocId = "GLOBAL";
            }

            return this.GetDeclarationLocations( xmlDocId, out _);
        }

        /// <summary>
        /// Reads past the declaration's own locations through the private overload, checks the
        /// kind, then reads the type-parameter block that immediately follows. Asking for ordinal 2
        /// on a declaration with two type parameters throws, and the message reports that 3 were
        /// needed.
        /// </summary>
        public FileLinePosition[] GetTypeParameterLocations( string declarationXmlDocId, int typeParameterOrdinal )
        {
            // There are three possible declaration kinds that may have type parameters: type definitions,
            // methods and delegates ("delegate" records also index the types and the method of the delegate).
            this.GetDeclarationLocations( declarationXmlDocId, out var kind );
            if ( !HasTypeParameters( kind ) )
            {
                throw new SymbolLocationDbException( "Declaration with id " + declarationXmlDocId + " does not have type parameters in file " + fileName );
            }

            var typeParameterLocations = this.ReadParameterLocations( declarationXmlDocId );
            if ( typeParameterOrdinal >= typeParameterLocations.Length )
            {
                throw new SymbolLocationDbException( string.Format( "Declaration with id {0} does not have {1} type parameters in file {2}", declarationXmlDocId, typeParameterOrdinal + 1, this.fileName ) );
            }

            return typeParameterLocations[typeParameterOrdinal];
        }

        /// <summary>
        /// Follows the same sequence as GetTypeParameterLocations, but for Method and Delegate
        /// records the type-parameter block must be consumed first so the cursor reaches the
        /// parameter block. Properties have no such block.
        /// </summary>
        public FileLinePosition[] GetParameterLocations( string declarationXmlDocId, int parameterOrdinal )
        {
            // There are three possible declaration kinds that may have parameters: methods, properties and delegates.
            this.GetDeclarationLocations( declarationXmlDocId, out var kind );
            if ( !HasParameters( kind ) )
            {
                throw new SymbolLocationDbException( "Declaration with id " + declarationXmlDocId + " does not have parameters in file " + fileName );
            }

            // We have to read the locations of type parameters first.
            if ( HasTypeParameters( kind ) )
            {
                // The result is discarded; this read only advances the cursor past the
                // type-parameter block.
                this.ReadParameterLocations( declarationXmlDocId );
            }
            var parameterLocations = this.ReadParameterLocations( declarationXmlDocId );
            if ( parameterOrdinal >= parameterLocations.Length )
            {
                throw new SymbolLocationDbException( string.Format( "Declaration with id {0} does not have {1} parameters in file {2}", declarationXmlDocId, parameterOrdinal + 1, this.fileName ) );
            }

            return parameterLocations[parameterOrdinal];
        }

        /// <summary>
        /// Releases the file image whose memory the BufferReader reads from; no lookup can be made
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            this.allocFileImage?.Dispose();
        }
    }
}
