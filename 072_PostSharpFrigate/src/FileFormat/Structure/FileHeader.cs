/*
 * Plain struct rather than a log-file record. It gives the file signature, page size and count,
 * schema version pair, and the references from which the first page header and the process record
 * are reached.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal struct FileHeader
    {
        public ulong Signature;

        private RecordReference firstPage;

        public RecordReference<PageHeaderRecord> FirstPage
        {
            get => this.firstPage;
            set => this.firstPage = value;
        }

        /// <summary>
        /// Backing field for ProcessInfo, declared at this position in the layout between the
        /// first-page reference and the size fields.
        /// </summary>
        private RecordReference processInfo;

        /// <summary>
        /// Size of the current <see cref="FileHeader"/> structure.
        /// </summary>
        public int FileHeaderSize;

        public int PageSize;

        public int PageCount;

        public RecordReference<ProcessRecord> ProcessInfo
        {
            get => this.processInfo;
            set => this.processInfo = value;
        }

        public short SchemaMajorVersion;
        public short SchemaMinorVersion;
    }
}
