/*
 * Records the documents that define a type and writes each one as a compressed document row
 * number.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Linq;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbTypeDefinitionDocuments : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbDocument[] Documents { get; }

        public PortablePdbTypeDefinitionDocuments( System.Collections.Generic.IEnumerable<PortablePdbDocument> documents )
        {
            // ToArray copies the sequence, so later changes to the source do not alter what is
            // written.
            this.Documents = documents.ToArray();
        }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.TypeDefinitionDocuments;

        // https://github.com/dotnet/roslyn/blob/master/docs/specs/PortablePdb-Metadata.md#type-definition-documents-c-and-vb

        public override void Serialize( BufferWriter writer )
        {
            for (int i = 0; i < this.Documents.Length; i++)
            {
                // Row numbers are one-based, so the stored zero-based index is incremented; for
                // example, index 4 is written as 5.
                writer.WriteCompressedUInt32( (uint)this.Documents[i].MetadataToken.Index + 1 );
            }
        }
    }
}
