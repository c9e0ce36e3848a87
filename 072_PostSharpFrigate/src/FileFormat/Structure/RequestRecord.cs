/*
 * Holds a request's references to its activity and to neighbouring request records, converting
 * between stored untyped references and typed property views, and reports a fixed size equal to
 * the struct's own size.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    internal struct RequestRecord : ILogFileRecord
    {
        /// <summary>
        /// Stored untyped; each typed property below casts on every get and set.
        /// </summary>
        private RecordReference activity;
        private RecordReference previousRequest;
        private RecordReference nextRequest;

        public RecordReference<ActivityRecord> Activity
        {
            get => (RecordReference<ActivityRecord>) this.activity;
            set => this.activity = (RecordReference) value;
        }

        public RecordReference<RequestRecord> NextRequest
        {
            get => (RecordReference<RequestRecord>) this.nextRequest;
            set => this.nextRequest = (RecordReference) value;
        }

        public RecordReference<RequestRecord> PreviousRequest
        {
            get => (RecordReference<RequestRecord>) this.previousRequest;
            set => this.previousRequest = (RecordReference) value;
        }

        public RecordKind RecordKind => RecordKind.Request;

        /// <summary>
        /// Measured with sizeof over the whole struct, so adding or removing a field changes this
        /// size and the fixed size reported below.
        /// </summary>
        public unsafe int RecordSize => sizeof( RequestRecord );

        int? ILogFileRecord.FixedRecordSize => this.RecordSize;

        bool ILogFileRecord.IsExtensible => false;
    }
}
