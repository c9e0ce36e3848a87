/*
 * A shutdown request packet with no payload, framed only by the signatures and its kind byte.
 */
using System.IO;

namespace PostSharp.Pipe
{
    public sealed class PipeShutdownPacket : PipePacket
    {
        public PipeShutdownPacket() : base( PipePacketKind.Shutdown )
        {
        }

        protected override void ReadContent( BinaryReader reader )
        {
        }

        protected override void WriteContent( BinaryWriter writer )
        {
        }
    }
}
