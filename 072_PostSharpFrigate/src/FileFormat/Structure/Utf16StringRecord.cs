/*
 * Marks a variable-length UTF-16 string record: RecordSize is 0 and FixedRecordSize is null.
 */
namespace PostSharp.Frigate.FileFormat.Structure
{
    public struct Utf16StringRecord : ILogFileRecord
	{
		public RecordKind RecordKind
		{
			get
			{
				return RecordKind.Utf16String;
			}
		}
		public int RecordSize
		{
			get
			{
				return 0;
			}
		}
		int? ILogFileRecord.FixedRecordSize => null;
		bool ILogFileRecord.IsExtensible => false;
	}
}
