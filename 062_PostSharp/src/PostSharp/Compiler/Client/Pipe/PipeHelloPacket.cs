/*
 * Carries a version string and a process id as a hello packet kind, written as the length-prefixed
 * string followed by a 32-bit integer and read back the same way.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeHelloPacket : PipePacket
    {
        public PipeHelloPacket()
            : base(PipePacketKind.Hello)
        {
        }

        public PipeHelloPacket( string version, int processId ) : this()
        {
            this.Version = version;
            this.ProcessId = processId;
        }

        public int ProcessId { get; set; }

        public string Version { get; set; }

        protected override void ReadContent(BinaryReader reader)
        {
            // Fields must be read in the order WriteContent writes them; swapping these two lines
            // would misparse the stream.
            this.Version = reader.ReadString();
            this.ProcessId = reader.ReadInt32();
        }

        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(this.Version);
            writer.Write(this.ProcessId);
        }
    }
}
