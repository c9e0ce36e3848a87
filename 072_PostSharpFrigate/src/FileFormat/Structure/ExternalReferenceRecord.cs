using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A reference to a record bit not contained in the current file.
    /// </summary>
    internal unsafe struct ExternalReferenceRecord : ILogFileRecord
    {
        private RecordReference uri;
        
        /// <summary>
        /// A relative virtual address of the referenced object in the referenced file.
        /// </summary>
        public long Rva;
        
        public RecordReference<StringRecord> Uri
        {
            get => this.uri;
            set => this.uri = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.ExternalReference;

        int? ILogFileRecord.FixedRecordSize => sizeof(ExternalReferenceRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
