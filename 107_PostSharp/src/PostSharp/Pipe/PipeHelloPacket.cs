/*
 * A hello packet carrying one version string, written and read as a length-prefixed string. The
 * parameterless constructor is used by PipePacket.Read before ReadContent sets Version.
 */
using System;
using System.IO;

namespace PostSharp.Pipe
{
    internal sealed class PipeHelloPacket : PipePacket
    {
        public PipeHelloPacket() : base( PipePacketKind.Hello ) { }

        public PipeHelloPacket( string version ) : this()
        {
            this.Version = version;
        }

        public string Version {get; set; }

        protected override void ReadContent( BinaryReader reader )
        {
            this.Version = reader.ReadString();
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            // BinaryWriter rejects null strings, so Version must be set before writing.
            writer.Write(this.Version);
        }
    }
}
