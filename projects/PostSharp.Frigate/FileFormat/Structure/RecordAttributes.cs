using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Attributes of a record, stored in its <see cref="RecordHeader"/>. The low byte holds the subkind of the
    /// record (<see cref="RecordHeader.RecordSubkind"/>), the high byte holds flags.
    /// </summary>
    [Flags]
    internal enum RecordAttributes : short
    {
        None = 0,
        IsExtensible = 0x100
    }
}
