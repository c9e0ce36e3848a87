using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeShutdownPacket : PipePacket
    {
        public PipeShutdownPacket()
            : base(PipePacketKind.Shutdown)
        {
        }

        protected override void ReadContent(BinaryReader reader)
        {
            // Shutdown packet does not have any content
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            // Shutdown packet does not have any content
        }
    }
}
