using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A <see cref="ActivityRecord"/> extension indicating that the <see cref="ActivityRecord"/> is indexed, that is,
    /// shown in an optimal way according to some UI that the developer should not care about.
    ///
    /// <para>
    /// An activity is indexed if:
    ///
    /// <ul>
    /// <li>its sub range is indexed and</li>
    /// <li>no child activity has been stated </li>
    /// </ul>
    /// </para>
    /// </summary>
    [CLSCompliant( false )]
    internal unsafe struct IndexedActivityExtensionRecord : ILogFileRecord
    {
        private RecordReference indexEntry;

        public RecordReference<IndexEntryRecord> IndexEntry
        {
            get => this.indexEntry;
            set => this.indexEntry = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.IndexedActivityExtension;

        int? ILogFileRecord.FixedRecordSize => sizeof(IndexedActivityExtensionRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
