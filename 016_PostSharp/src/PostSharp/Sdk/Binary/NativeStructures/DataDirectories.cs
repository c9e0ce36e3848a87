/*
 * The sixteen PE data directory entries in optional-header order, packed with no gaps. Field order
 * is file order, so inserting or reordering a field shifts every later entry, and reads land on
 * the wrong table.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct DataDirectories
    {
        public DataDirectory ExportTable;
        public DataDirectory ImportTable;
        public DataDirectory ResourceTable;
        public DataDirectory ExceptionTable;
        public DataDirectory CertificateTable;
        public DataDirectory BaseRelocationTable;
        public DataDirectory DebugTable;
        public DataDirectory CopyrightTable;
        public DataDirectory GlobalPtrTable;
        public DataDirectory TlsTable;
        public DataDirectory LoadConfigTable;
        public DataDirectory BoundImportTable;
        public DataDirectory ImportAddressTable;
        public DataDirectory DelayImportDescriptorTable;
        /// <summary>
        /// Fifteenth entry; in managed images it locates the CLI header.
        /// </summary>
        public DataDirectory CliHeaderTable;
        public DataDirectory Reserved2;
    }
}
