/*
 * Defines the Ack packet kind, which has no payload of its own: reading and writing its content do
 * nothing.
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
