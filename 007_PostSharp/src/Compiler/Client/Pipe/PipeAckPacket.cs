/*
 * Pipe packet that carries no payload, so only its kind is sent and received.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeAckPacket : PipePacket
    {
        public PipeAckPacket() : base( PipePacketKind.Ack )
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
