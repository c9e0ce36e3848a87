/*
 * Shutdown packet with an empty body; on the wire it consists only of the start signature, the
 * kind byte and the end signature.
 */
using System.IO;
using System.IO.Pipes;

namespace PostSharp.Pipe
{
    public sealed class PipeShutdownPacket : PipePacket
    {
        public PipeShutdownPacket()
            : base( PipePacketKind.Shutdown )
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
