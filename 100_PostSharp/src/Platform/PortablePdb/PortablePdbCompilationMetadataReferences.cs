/*
 * Serializes the compilation metadata references record of a Portable PDB. The container writes
 * each reference in array order, and each reference writes its fields back to back, with no count
 * or separator between entries.
 */
using PostSharp.Sdk.Buffers;
using System;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbCompilationMetadataReferences : PortablePdbCustomDebuggingInformation
    {
        /// <summary>
        /// Entries are written in this array's order; the array must not be null, because Serialize
        /// reads its Length.
        /// </summary>
        private readonly PortablePdbCompilationMetadataReference[] references;

        public PortablePdbCompilationMetadataReferences( PortablePdbCompilationMetadataReference[] references )
        {
            this.references = references;
        }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.CompilationMetadataReferences;

        public override void Serialize( BufferWriter writer )
        {
            // No entry count is written, so the entries simply follow one another in the blob.
            for (int i = 0; i < this.references.Length; i++)
            {
                this.references[i].Serialize( writer );
            }
        }
    }

    class PortablePdbCompilationMetadataReference
    {
        private readonly string filename;
        private readonly string externAlias;
        private readonly PortablePdbEmbedInteropTypesFlags flags;
        private readonly UInt32 timestamp;
        private readonly UInt32 sizeOfImage;
        private Guid mvid;

        public PortablePdbCompilationMetadataReference(
            string filename,
            string externAlias,
            PortablePdbEmbedInteropTypesFlags flags,
            UInt32 timestamp,
            UInt32 sizeOfImage,
            Guid mvid )
        {
            this.filename = filename;
            this.externAlias = externAlias;
            this.flags = flags;
            this.timestamp = timestamp;
            this.sizeOfImage = sizeOfImage;
            this.mvid = mvid;
        }

        public void Serialize( BufferWriter writer )
        {
            // This field order is the record layout: filename and extern alias as NUL-terminated
            // UTF-8, then one flag byte, two 32-bit values, and the 16-byte MVID.
            writer.WriteNullTerminatedStringUtf8( this.filename );
            writer.WriteNullTerminatedStringUtf8( this.externAlias );
            // The flags are narrowed to a single byte, so only their low eight bits are written.
            writer.WriteByte( (byte) this.flags );
            writer.WriteUInt32( this.timestamp );
            writer.WriteUInt32( this.sizeOfImage );
            writer.WriteGuid( this.mvid );
        }
    }
}
