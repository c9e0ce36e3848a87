/*
 * Acknowledgement packet with an empty body, so on the wire it is only the start signature, the
 * kind byte and the end signature.
 */
using System.IO;

namespace PostSharp.Pipe
{
    internal sealed class PipeAckPacket : PipePacket
    {
        public PipeAckPacket()
            : base( PipePacketKind.Ack )
        {
        }

        protected override void ReadContent( BinaryReader reader )
        {
            // No content.
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            // No content.
        }
    }
}
