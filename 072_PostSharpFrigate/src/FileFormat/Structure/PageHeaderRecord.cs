using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant( false )]
    internal unsafe struct PageHeaderRecord : ILogFileRecord
    {
        public const int SignatureValue = 0x12345678;

        /// <summary>
        /// Signature of the page set to the latest value of <see cref="SignatureValue"/>.
        /// </summary>
        public int Signature;

        public int PageSize;

        RecordKind ILogFileRecord.RecordKind => RecordKind.PageHeader;

        int? ILogFileRecord.FixedRecordSize => sizeof(PageHeaderRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
