/*
 * The acknowledgement and hello packet types, each telling the base PipePacket how to read and
 * write its own body; an acknowledgement has no body and a hello carries one version string.
 */
using System.IO;

namespace PostSharp.Pipe
{
    internal sealed class PipeAckPacket : PipePacket
    {
        public PipeAckPacket()
            : base(PipePacketKind.Ack)
        {
        }

        /// <summary>
        /// The acknowledgement has no payload, so both overrides are empty and the packet consists
        /// only of what the base class writes for its kind.
        /// </summary>
        protected override void ReadContent(BinaryReader reader)
        {
            
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            
        }
    }

    internal sealed class PipeHelloPacket : PipePacket
    {
        public PipeHelloPacket()
            : base(PipePacketKind.Hello)
        {
        }

        public PipeHelloPacket(string version)
            : this()
        {
            this.Version = version;
        }


        public string Version { get; set; }

        /// <summary>
        /// BinaryReader.ReadString expects the length-prefixed format that
        /// BinaryWriter.Write(string) produces in WriteContent, so the two methods must stay
        /// symmetric.
        /// </summary>
        protected override void ReadContent(BinaryReader reader)
        {
            this.Version = reader.ReadString();
        }

        /// <summary>
        /// Version must be set before writing, because BinaryWriter.Write(string) throws on null.
        /// </summary>
        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(this.Version);
        }
    }
}
