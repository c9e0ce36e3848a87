/*
 * Holds an embedded source blob and writes its bytes verbatim under the embedded-source kind.
 */
using PostSharp.Sdk.Buffers;
using System;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbEmbeddedSource : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbEmbeddedSource( byte[] content )
        {
            this.Content = content;
        }

        public byte[] Content { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.EmbeddedSource;

        public override void Serialize( BufferWriter writer )
        {
            // No length or header is added here; the caller's bytes form the whole blob.
            writer.WriteBytes( this.Content );
        }
    }
}
