/*
 * Fixed-size, extensible log file record that links a parent and a child activity record with a
 * correlation status.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Sequential layout makes the field order the binary layout and fixes sizeof, which
    /// FixedRecordSize reports, so fields must not be reordered.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    internal struct ActivityCorrelationExtensionRecord : IExtensibleLogFileRecord
    {
        RecordReference parent;
        RecordReference child;
        public ActivityCorrelationStatus Status;

        /// <summary>
        /// Stored untyped and converted to the typed reference on access.
        /// </summary>
        public RecordReference<ActivityRecord> Parent
        {
            get { return this.parent; }
            set { this.parent = value; }
        }

        public RecordReference<ActivityRecord> Child
        {
            get { return this.child; }
            set { this.child = value; }
        }

        RecordKind ILogFileRecord.RecordKind { get { return RecordKind.ActivityCorrelation; } }

        unsafe int? ILogFileRecord.FixedRecordSize { get { return sizeof(ActivityCorrelationExtensionRecord); } }

        bool ILogFileRecord.IsExtensible { get { return true; } }
    }
}
