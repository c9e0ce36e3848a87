/*
 * Variable-length wait-any record that holds a Count, implements its record members explicitly and
 * has no extensions.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    public struct WaitAnyRecord : ILogFileRecord
	{
		public int Count;
		private readonly int reserved;
		RecordKind ILogFileRecord.RecordKind
		{
			get
			{
				return RecordKind.WaitAny;
			}
		}
		int? ILogFileRecord.FixedRecordSize
		{
			get
			{
				return null;
			}
		}
		bool ILogFileRecord.IsExtensible => false;
	}
}
