/*
 * Fixed-size record that links a thread to an activity and to its neighbouring segments, forming a
 * doubly linked chain through NextThreadSegment and PreviousThreadSegment. Links are stored as
 * untyped references, and each accessor casts them to or from the typed form.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
namespace PostSharp.Frigate.FileFormat.Structure
{
    internal struct ThreadSegmentRecord : ILogFileRecord
	{
		/// <summary>
		/// These four fields, in this order, make up the whole record that RecordSize measures with
		/// sizeof.
		/// </summary>
		private RecordReference threadInfo;
		private RecordReference activity;
		private RecordReference nextThreadSegment;
		private RecordReference previousThreadSegment;
		public RecordReference<ThreadRecord> ThreadInfo
		{
			get
			{
				return (RecordReference<ThreadRecord>)this.threadInfo;
			}
			set
			{
				this.threadInfo = (RecordReference)value;
			}
		}
		public RecordReference<ActivityRecord> Activity
		{
			get
			{
				return (RecordReference<ActivityRecord>)this.activity;
			}
			set
			{
				this.activity = (RecordReference)value;
			}
		}
		public RecordReference<ThreadSegmentRecord> NextThreadSegment
		{
			get
			{
				return (RecordReference<ThreadSegmentRecord>)this.nextThreadSegment;
			}
			set
			{
				this.nextThreadSegment = (RecordReference)value;
			}
		}
		public RecordReference<ThreadSegmentRecord> PreviousThreadSegment
		{
			get
			{
				return (RecordReference<ThreadSegmentRecord>)this.previousThreadSegment;
			}
			set
			{
				this.previousThreadSegment = (RecordReference)value;
			}
		}
		public RecordKind RecordKind
		{
			get
			{
				return RecordKind.ThreadSegment;
			}
		}
		public unsafe int RecordSize
		{
			get
			{
				return sizeof(ThreadSegmentRecord);
			}
		}
		/// <summary>
		/// Reports a fixed size and no extension chain.
		/// </summary>
		int? ILogFileRecord.FixedRecordSize => this.RecordSize;
		bool ILogFileRecord.IsExtensible => false;
	}
}
