/*
 * Wraps a source link document and writes its bytes unchanged as the blob of the source-link kind.
 */
using PostSharp.Sdk.Buffers;
using System;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbSourceLink : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbSourceLink( byte[] content )
        {
            this.Content = content;
        }

        public byte[] Content { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.SourceLink;

        public override void Serialize( BufferWriter writer )
        {
            // The bytes are written as given, with no length prefix.
            writer.WriteBytes( this.Content );
        }
    }
}
