using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A record indicating that a thread had waited simultaneously for several activities to complete. Composition
    /// of threads do not necessarily form a tree. This is particular to synchronous execution, which is what
    /// this record is specialized for.
    /// </summary>
    /// <remarks>
    /// <para>Activities in composited wait operations reference these records through the
    /// <see cref="WaitDependencyExtensionRecord.WaitDependency"/> field.</para>
    /// </remarks>
    internal struct WaitAllRecord : ILogFileRecord
    {
        public int Count;

        private readonly int reserved;
        RecordKind ILogFileRecord.RecordKind => RecordKind.WaitAll;

        int? ILogFileRecord.FixedRecordSize => null;

        bool ILogFileRecord.IsExtensible => false;
    }
}
