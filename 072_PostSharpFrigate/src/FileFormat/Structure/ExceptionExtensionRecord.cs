/*
 * Fixed-size, extensible record whose only content is a typed reference to an exception record.
 * Its size is the struct size, and its kind marks it as the exception extension.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// An <see cref="ActivityRecord"/> extension that points to an <see cref="ExceptionRecord"/>.
    /// </summary>
    internal unsafe struct ExceptionExtensionRecord : ILogFileRecord
    {
        private RecordReference exception;

        public RecordReference<ExceptionRecord> Exception
        {
            get => this.exception;
            set => this.exception = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.ExceptionExtension;

        int? ILogFileRecord.FixedRecordSize => sizeof(ExceptionExtensionRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
