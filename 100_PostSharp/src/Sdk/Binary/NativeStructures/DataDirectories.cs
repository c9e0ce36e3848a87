/*
 * The sixteen packed PE optional-header data directories, in standard order; reordering the fields
 * would misplace every later entry.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct DataDirectories
    {
        public DataDirectory ExportTable;
        public DataDirectory ImportTable;
        public DataDirectory ResourceTable;
        public DataDirectory ExceptionTable;
        public DataDirectory CertificateTable;
        public DataDirectory BaseRelocationTable;
        /// <summary>
        /// Locates the entries described by the DebugDirectory struct.
        /// </summary>
        public DataDirectory DebugTable;
        public DataDirectory CopyrightTable;
        public DataDirectory GlobalPtrTable;
        public DataDirectory TlsTable;
        public DataDirectory LoadConfigTable;
        public DataDirectory BoundImportTable;
        public DataDirectory ImportAddressTable;
        public DataDirectory DelayImportDescriptorTable;
        /// <summary>
        /// This entry points to the CLI runtime header of the managed image.
        /// </summary>
        public DataDirectory CliHeaderTable;
        public DataDirectory Reserved2;
    }
}
