/*
 * Packet carrying a version string, written with the length prefix of BinaryWriter and read back
 * with ReadString.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeHelloPacket : PipePacket
    {
        /// <summary>
        /// Leaves Version null until ReadContent reads it from the stream.
        /// </summary>
        public PipeHelloPacket() : base( PipePacketKind.Hello )
        {
        }

        public PipeHelloPacket( string version )
            : this()
        {
            this.Version = version;
        }

        public string Version { get; set; }

        #region Serialization

        protected override void ReadContent( BinaryReader reader )
        {
            this.Version = reader.ReadString();
        }

        /// <summary>
        /// Version must not be null here, since BinaryWriter rejects a null string.
        /// </summary>
        protected override void WriteContent( BinaryWriter writer )
        {
            writer.Write( this.Version );
        }

        #endregion
    }
}
