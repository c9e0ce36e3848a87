using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeAckPacket : PipePacket
    {
        public PipeAckPacket()
            : base(PipePacketKind.Ack)
        {
        }

        protected override void ReadContent(BinaryReader reader)
        {
            // ACK packet does not have any content.
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            // ACK packet does not have any content.
        }
    }
}
