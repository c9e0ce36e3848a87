using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A record representing an immutable string.
    /// </summary>
    /// <remarks>
    /// <para>Strings are immutable in the format.</para>
    /// </remarks>
    internal struct StringRecord : ILogFileRecord
    {
        RecordKind ILogFileRecord.RecordKind => RecordKind.String;

        int? ILogFileRecord.FixedRecordSize => null;

        bool ILogFileRecord.IsExtensible => false;
    }
}
