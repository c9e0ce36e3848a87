/*
 * Fixed-size, non-extensible record for one stack frame, holding a source location and a string
 * reference. ExceptionRecord reaches these through references stored after its inner-exception
 * references.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A serialized representation of a stack frame.
    /// </summary>
    [CLSCompliant(false)]
    internal unsafe struct StackFrameRecord : ILogFileRecord
    {
        public SourceInfo Source;

        private RecordReference description;

        public RecordReference<StringRecord> MethodSignature
        {
            get => this.description;
            set => this.description = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.StackFrame;

        int? ILogFileRecord.FixedRecordSize => sizeof(StackFrameRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
