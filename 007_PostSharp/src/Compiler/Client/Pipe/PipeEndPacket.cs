using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// End packet carrying the server's return code as one 32-bit integer, which the client uses as
    /// its exit code.
    /// </summary>
    [Serializable]
    internal sealed class PipeEndPacket : PipePacket
    {
        /// <summary>
        /// Leaves ReturnCode at zero until ReadContent fills it.
        /// </summary>
        public PipeEndPacket() : base( PipePacketKind.End )
        {
        }

        public PipeEndPacket( int returnCode ) : base( PipePacketKind.End )
        {
            this.ReturnCode = returnCode;
        }

        public int ReturnCode { get; private set; }

        protected override void ReadContent( BinaryReader reader )
        {
            this.ReturnCode = reader.ReadInt32();
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            writer.Write( this.ReturnCode );
        }
    }
}
