/*
 * Carries the server's integer return code as the final packet of a run; PipePacket.Read uses the
 * parameterless constructor, and ReadContent then fills ReturnCode from one 32-bit integer.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeEndPacket : PipePacket
    {
        public PipeEndPacket()
            : base(PipePacketKind.End)
        {
        }

        public PipeEndPacket(int returnCode)
            : base(PipePacketKind.End)
        {
            this.ReturnCode = returnCode;
        }

        public int ReturnCode { get; private set; }

        protected override void ReadContent(BinaryReader reader)
        {
            this.ReturnCode = reader.ReadInt32();
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(this.ReturnCode);
        }
    }
}
