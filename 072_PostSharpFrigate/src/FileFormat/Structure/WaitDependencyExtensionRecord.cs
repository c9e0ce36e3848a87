/*
 * Fixed-size, extensible extension storing one untyped reference to the record an activity waits
 * on, such as a wait-all record.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    internal unsafe struct WaitDependencyExtensionRecord : IExtensibleLogFileRecord
    {
        public RecordReference WaitDependency;

        RecordKind ILogFileRecord.RecordKind => RecordKind.WaitDependencyExtension;

        int? ILogFileRecord.FixedRecordSize => sizeof(WaitDependencyExtensionRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
