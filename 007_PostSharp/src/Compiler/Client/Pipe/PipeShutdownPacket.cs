/*
 * A Shutdown packet has no content, so its frame holds only the two signatures and the kind byte.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeShutdownPacket : PipePacket
    {
        public PipeShutdownPacket() : base(PipePacketKind.Shutdown)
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
