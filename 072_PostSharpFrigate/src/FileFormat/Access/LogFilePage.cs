/*
 * Views one page of a mapped section as a sequence of records: a page header (placed after the
 * file header on page 0) and then records appended by moving a write cursor toward the page end.
 * ReserveRecord writes each record header, advances the cursor and stores the used byte count in
 * the page header; a record that does not fit yields a null address, so the owning LogFile can
 * allocate another page and retry. Strings are deduplicated within the page through a small
 * open-addressing hash table keyed by a hash of their bytes, and formatting strings through a
 * dictionary keyed by FormattingStringKey. On the read side, RVAs inside the page resolve to
 * pointers directly, others are forwarded to the LogFile, and decoded strings are cached by RVA.
 */
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Frigate.FileFormat.Access
{
    /// <summary>
    /// Instances come from CreatePage, OpenPage or TryOpenPage; the constructor stamps a blank page
    /// header only when the file is writable.
    /// </summary>
    internal unsafe class LogFilePage : IDisposable
    {
        /// <summary>
        /// Next free byte; after construction it points just past the page header, and
        /// ReserveRecord advances it.
        /// </summary>
        byte* current;
        /// <summary>
        /// Exclusive bound: a record fits only if it ends at or before this address.
        /// </summary>
        readonly byte* end;
        readonly ConcurrentDictionary<long, string> stringReadCache = new ConcurrentDictionary<long, string>();
        readonly Dictionary<FormattingStringKey, RecordReference<FormattingStringRecord>> formattingStringWriteCache = new Dictionary<FormattingStringKey, RecordReference<FormattingStringRecord>>();
        /// <summary>
        /// Per-page table, so identical strings on different pages are stored separately.
        /// </summary>
        readonly StringHashtable stringWriteCache = new StringHashtable();
        internal readonly RecordReference<PageHeaderRecord> PageHeaderRecordRef;
        internal readonly PageHeaderRecord* PageHeader;
        private readonly RecordHeader* pageHeaderHeader;
        private readonly int pageSize;
        private bool disposed;

        public LogFileSection Section { get; }

        private LogFilePage( LogFileSection section, long rva, bool isThreadAffine )
        {

            // Adjust for shift for the begining of the file
            int pageHeaderRecordShift = 0;
            // On page 0 the file header occupies the start, so the page header is moved past it,
            // aligned by RecordHeader.Align.
            if (rva == 0)
            {
                pageHeaderRecordShift = RecordHeader.Align( section.File.FileHeaderSize );
            }

            // Verify arguments.
            if (rva < section.Rva
                || rva > section.Rva + section.Size
                || rva % section.File.PageSize != 0)
            {
                throw new ArgumentOutOfRangeException( nameof( rva ) );
            }

            this.Section = section;
            this.Rva = rva;
            // Base of the section's mapping plus the page's offset inside the section.
            this.Address = (byte*) (void*) section.Address + (rva - section.Rva);
            this.current = this.Address + pageHeaderRecordShift;
            this.pageSize = section.File.PageSize;
            this.end = this.Address + this.pageSize;

            // Get or initialize the page record.
            this.pageHeaderHeader = (RecordHeader*) this.current;
            this.PageHeader = (PageHeaderRecord*) RecordHeader.HeaderToRecord( this.pageHeaderHeader );

            // RecordKind.None marks a page slot never written; a writable file gets a fresh header
            // there, while a read-only file is rejected as invalid.
            if (this.pageHeaderHeader->RecordKind == RecordKind.None)
            {
                if (section.File.IsReadOnly)
                {
                    throw new InvalidLogFileException();
                }

                this.pageHeaderHeader->RecordKind = RecordKind.PageHeader;
                this.pageHeaderHeader->RecordSize = sizeof( PageHeaderRecord );

                this.PageHeader->Signature = 0x12345678;
            }

            this.PageHeaderRecordRef = new RecordReference<PageHeaderRecord>( rva + pageHeaderRecordShift );
            // Skips the page header so the first reserved record follows it.
            this.current += this.pageHeaderHeader->TotalSize;

            if (!section.File.IsReadOnly)
            {
                // Records the bytes used so far in the header; skipped on read-only files, whose
                // mapping is not written.
                UpdatePageSize();
            }

        }

        internal static LogFilePage CreatePage( LogFileSection parent, long rva, bool isShared = false  )
        {
            return new LogFilePage( parent, rva, !isShared );
        }

        internal static LogFilePage OpenPage( LogFileSection parent, long rva )
        {
            if (!TryOpenPage( parent, rva, out var page ))
            {
                throw new Exception( "Invalid page header" );
            }

            return page;
        }

        /// <summary>
        /// Because the constructor stamps a header on a blank page of a writable file, false comes
        /// back only when the slot holds a record of some other kind.
        /// </summary>
        internal static bool TryOpenPage( LogFileSection parent, long rva, out LogFilePage page )
        {
            page = new LogFilePage( parent, rva, false );

            if (page.pageHeaderHeader->RecordKind != RecordKind.PageHeader)
            {
                page = null;
                return false;
            }

            return true;
        }



        /// <summary>
        /// Gets the Relative Virtual Address (RVA) of the page, i.e. the offset of the page
        /// in the output file from the beginning of the file.
        /// </summary>
        public long Rva { get; }

        public byte* Address { get; }

        public long Size => this.Section.File.PageSize;

        /// <summary>
        /// Writes or reuses the template string, then reserves a record sized for the parameter
        /// count and copies each parameter in. Either step failing for lack of room returns a null
        /// address, though the template may already be on the page. A non-null key is added to the
        /// cache; Dictionary.Add throws if that key is already present.
        /// </summary>
        internal RecordAddress<FormattingStringRecord> WriteFormattingString( FormattingStringKey cacheKey, PostSharp.Patterns.Formatters.UnsafeString template,
            IReadOnlyList<FormattingStringParameterInfo> formattingStringParameters )
        {
            var templateString = this.WriteString( template );

            if (templateString.IsNull)
                return default(RecordAddress<FormattingStringRecord>);

            var formattingString = this.ReserveRecord<FormattingStringRecord>( FormattingStringRecord.ComputeSize( formattingStringParameters.Count ) );

            if (formattingString.IsNull)
                return default(RecordAddress<FormattingStringRecord>);


            formattingString.Value->ParameterCount = (short) formattingStringParameters.Count;
            formattingString.Value->Template = (RecordReference<StringRecord>) templateString;

            for (int i = 0; i < formattingStringParameters.Count; i++)
            {
                *FormattingStringRecord.GetParameter( formattingString.Value, i ) = formattingStringParameters[i];
            }

            if (!cacheKey.IsNull)
                this.formattingStringWriteCache.Add( cacheKey, formattingString );

            return formattingString;
        }

        /// <summary>
        /// A null key never hits the cache; a hit is resolved from its stored reference back to an
        /// address.
        /// </summary>
        public RecordAddress<FormattingStringRecord> GetCachedFormattingString( FormattingStringKey key )
        {
            if (key.IsNull)
            {
                return default(RecordAddress<FormattingStringRecord>);
            }

            this.CheckCallingThread();

            if (this.formattingStringWriteCache.TryGetValue( key, out var reference ))
            {
                return this.GetRecordAddress( reference );
            }
            else
            {
                return default(RecordAddress<FormattingStringRecord>);
            }
        }

        
        /// <summary>
        /// Bytes in use from the page start to the write cursor, including the file header on page
        /// 0.
        /// </summary>
        public long AllocatedSize
        {
            [SecuritySafeCritical]
            get { return this.PageHeader->PageSize; }
        }

        internal RecordAddress<T> GetRecordAddress<T>( RecordReference<T> reference ) where T : unmanaged, ILogFileRecord
        {
            return (RecordAddress<T>) this.GetRecordAddress( reference.Rva, default(T).RecordKind );
        }

        /// <summary>
        /// RVA 0 always yields a null address. With a page at 0x100000 and 1 MiB pages, RVA
        /// 0x100040 resolves here and 0x200000 is forwarded to the LogFile.
        /// </summary>
        internal RecordAddress GetRecordAddress( long rva, RecordKind expectedKind = RecordKind.None )
        {
            if (rva == 0)
            {
                return default(RecordAddress);
            }

            if ( rva >= this.Rva && rva < this.Rva + this.pageSize)
            {
                var header = (RecordHeader*) (this.Address + (rva - this.Rva));
                return new RecordAddress( header, this );
            }
            else
            {
                return this.Section.File.GetRecordAddress( rva, expectedKind );
            }
        }

        private void CheckCallingThread()
        {
        }

        /// <summary>
        /// Sizes are compared first, so memory is compared only for records of the same length.
        /// </summary>
        [SecuritySafeCritical]
        private static bool BuffersEqual( byte* bytes, int size, RecordAddress<StringRecord> record )
        {
            if ( record.Header->RecordSize != size )
                return false;

            return BufferHelper.CompareMemory( bytes, (byte*) record.Value, record.Header->RecordSize );
        }


        

        [SecuritySafeCritical]
        internal RecordAddress<StringRecord> WriteString( string str )
        {
            if (str == null)
            {
                throw new ArgumentNullException( nameof( str ) );
            }

            int length = str.Length;
            // Pinning a string gives a pointer to its UTF-16 characters, which are followed by a
            // null character.
            fixed ( char* chars = str )
            {
                return this.WriteString( chars, length );
            }
        }

        [SecuritySafeCritical]
        internal RecordAddress<StringRecord> WriteFormattedString( byte* bytes, int size )
        {
            return this.WriteString( bytes, size, StringRecordSubkind.FormattedFragment );
        }

        [SecuritySafeCritical]
        private RecordAddress<StringRecord> WriteString( char* chars, int length )
        {
            // Size counts one UTF-16 unit past the characters: "abc" is stored as 8 bytes, and
            // ReadString removes that unit again.
            return this.WriteString( (byte*) chars, (length + 1) * 2, StringRecordSubkind.UtfChars );
        }

        [SecuritySafeCritical]
        private RecordAddress<StringRecord> WriteString( byte* bytes, int size,
                StringRecordSubkind subkind )
        {
            // Strings with the same bytes on this page share one record; a hit in the table
            // returns it without reserving anything.
            int hashCode = BufferHelper.HashMemory( bytes, size );

            RecordAddress<StringRecord> tuple = this.stringWriteCache.Get( hashCode, bytes, size );
            if ( !tuple.IsNull )
                return tuple;

            // The payload is exactly the byte count; when the page is full nothing is written or
            // cached.
            tuple = this.ReserveRecord<StringRecord>( recordSize: size );
            
            if ( tuple.IsNull )
                return RecordAddress<StringRecord>.Null;

            // The subkind tells UTF-16 text apart from formatted fragments.
            tuple.Header->RecordSubkind = (byte) subkind;
            BufferHelper.CopyMemory( tuple.Value, bytes, size );
            this.stringWriteCache.Add( hashCode, tuple );
            return tuple;
        }

        [SecuritySafeCritical]
        internal RecordAddress<StringRecord> WriteString( PostSharp.Patterns.Formatters.UnsafeString str )
        {
            if ( str == null )
                throw new ArgumentNullException(nameof(str));

            return this.WriteString( (char*) (void*) str.Buffer, str.Length );
        }

        /// <summary>
        /// A disposed page refuses reservations. Without an explicit size the type's
        /// FixedRecordSize is used, and GetTotalSize adds the header and any extensible part. When
        /// the record fits, its header is written, the cursor advanced and the page size updated;
        /// otherwise a null address is returned and the page is left unchanged.
        /// </summary>
        [SecuritySafeCritical]
        internal RecordAddress<T> ReserveRecord<T>( int? recordSize = null ) where T : unmanaged, ILogFileRecord
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException( this.ToString() );
            }

            // Get the record header.
            var template = default(T);
            if ( !recordSize.HasValue )
                recordSize = template.FixedRecordSize;

            var totalRecordSize = RecordHeader.GetTotalSize( recordSize.Value, template.IsExtensible );

            byte* ptr = this.current;
            if ( ptr + totalRecordSize <= this.end )
            {
                var header = (RecordHeader*)ptr;
                header->IsExtensible = template.IsExtensible;
                header->RecordKind = template.RecordKind;
                header->RecordSize = recordSize.Value;
                this.current += totalRecordSize;
                this.PointerToRva( ptr );
                UpdatePageSize();

                return (RecordAddress<T>) new RecordAddress( header, this );
            }
            else
            {
                return default(RecordAddress<T>);
            }
        }

        /// <summary>
        /// Measured from the page start, so on page 0 it includes the file header and its
        /// alignment.
        /// </summary>
        [SecuritySafeCritical]
        private void UpdatePageSize()
        {
            int size = (int) (this.current - this.Address);
            this.PageHeader->PageSize = size;
        }

        /// <summary>
        /// A null reference yields null. Otherwise the record is decoded once and cached by RVA: a
        /// RecordSize of 8 bytes gives 8 / 2 − 1 = 3 characters.
        /// </summary>
        [DebuggerStepThrough]
        [SecuritySafeCritical]
        internal string ReadString(RecordReference<StringRecord> stringReference)
        {
            if (stringReference.IsNull)
            {
                return null;
            }

            string str;
            if ( !this.stringReadCache.TryGetValue(stringReference.Rva, out str ) )
            {
                // The reference may lie on another page, in which case the address is resolved
                // through the LogFile, but the decoded text is still cached here.
                var address = this.GetRecordAddress( stringReference.Rva, RecordKind.String );
                int length = address.Header->RecordSize / 2 - 1;
                str = new string( (char*) address.Value, 0, length );
                this.stringReadCache[stringReference.Rva] = str;
            }


            return str;
        }

        public override string ToString()
        {
            return $"(LogFilePage Rva={this.Rva:x}-{this.Rva + this.Size:x})";
        }


        [SecuritySafeCritical]
        private long PointerToRva( byte* ptr )
        {
            return this.Rva + ( ptr - this.Address );
        }

        /// <summary>
        /// Walks from the cursor, which on a freshly opened page is the first record after the page
        /// header, up to the page end or the first header of kind None; the cursor itself is not
        /// moved.
        /// </summary>
        [SecuritySafeCritical]
        internal void ForEachRecord( Action<RecordAddress> action )
        {
            for ( var ptr = this.current; ptr < this.end; )
            {
                var header = (RecordHeader*) ptr;

                if (header->RecordKind == RecordKind.None)
                    break;

                this.PointerToRva( ptr );

                var address = new RecordAddress( header, this );
                action( address );

                ptr += header->TotalSize;
            }
        }

        /// <summary>
        /// Only sets the flag that makes ReserveRecord throw ObjectDisposedException; the mapped
        /// memory belongs to the section.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if ( !this.disposed )
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose( true );
        }

        /// <summary>
        /// Open addressing with linear probing; a slot with a null Value is empty, and entries are
        /// never removed.
        /// </summary>
        private class StringHashtable
        {
            private Entry[] entries;
            private int capacity;
            private int count;
            /// <summary>
            /// Resizes when count × 2 exceeds capacity: at capacity 128 the 66th Add finds count
            /// 65, 130 &gt; 128, and doubles to 256, so the table stays about half empty.
            /// </summary>
            private const int fillFactor = 2;

            public StringHashtable()
            {
                this.capacity = 128;
                this.entries = new Entry[this.capacity];
            }
            private int GetBucket( int hashCode )
            {
                // The unsigned cast maps negative hashes to valid buckets: −1 becomes 4294967295,
                // which lands in bucket 127 of 128.
                return (int)( unchecked( (uint)hashCode ) % this.capacity );
            }

            private int GetNextBucket( int bucket )
            {
                return (int)( unchecked( (uint)bucket + 1 ) % this.capacity );
            }

            public void Add( int hashCode, RecordAddress<StringRecord> value )
            {
                if (this.count * fillFactor > this.capacity)
                {
                    this.Resize();
                }

                this.AddImpl( hashCode, value );
                this.count++;
            }

            private void AddImpl( int hashCode, RecordAddress<StringRecord> value )
            {
                int bucket = this.GetBucket( hashCode );

                // Probes to the next empty slot; the fill limit guarantees one exists.
                for (; !this.entries[bucket].Value.IsNull; bucket = GetNextBucket( bucket ) )
                {
                }

                this.entries[bucket] = new Entry( hashCode, value );
            }

            /// <summary>
            /// Doubles the capacity and reinserts with the stored hash codes, so string bytes are
            /// not hashed again.
            /// </summary>
            private void Resize()
            {
                var oldEntries = this.entries;

                this.capacity *= 2;
                this.entries = new Entry[this.capacity];
                
                foreach (var oldEntry in oldEntries)
                {
                    if (!oldEntry.Value.IsNull)
                    {
                        this.AddImpl( oldEntry.HashCode, oldEntry.Value );
                    }
                }
            }

            [SecuritySafeCritical]
            public RecordAddress<StringRecord> Get( int hashCode, byte* bytes, int size )
            {
                var bucket = this.GetBucket( hashCode );

                while (true)
                {
                    var entry = this.entries[bucket];
                    if ( !entry.Value.IsNull && entry.HashCode == hashCode && BuffersEqual( bytes, size, entry.Value ) )
                        return entry.Value;

                    if (entry.Value.IsNull)
                    {
                        return RecordAddress<StringRecord>.Null;
                    }

                    bucket = this.GetNextBucket( bucket );
                }
            }
            private struct Entry
            {
                public readonly int HashCode;
                public readonly RecordAddress<StringRecord> Value;

                public Entry( int hashCode, RecordAddress<StringRecord> value )
                {
                    this.HashCode = hashCode;
                    this.Value = value;
                }

                public override string ToString() => this.Value.ToString();
            }
        }
    }
}
