/*
 * Defines the wire format shared by all packets: a four-byte start signature, one kind byte, the
 * subclass's content, and a four-byte end signature. Write emits that frame and flushes. Read
 * checks the start signature, creates the packet class that matches the kind byte, lets it read
 * its own content, and then checks the end signature. Read returns null when the stream ends,
 * times out or breaks before a packet begins, but throws once a started packet is malformed or cut
 * short.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Pipe
{
    /// <summary>
    /// Base class for all packets send from the pipe client and the pipe server.
    /// </summary>
    public abstract class PipePacket
    {
        protected PipePacket( PipePacketKind kind )
        {
            this.Kind = kind;
        }

        /// <summary>
        /// A subclass must read exactly the bytes it writes, or the end-signature check fails.
        /// </summary>
        protected abstract void ReadContent( BinaryReader reader );
        protected abstract void WriteContent( BinaryWriter writer );

        /// <summary>
        /// Gets the packet kind.
        /// </summary>
        public PipePacketKind Kind { get; private set; }

        private const uint startSignature = 0x12345678;
        private const uint endSignature = 0x87654321;

        [DebuggerStepThrough]
        public static PipePacket Read( BinaryReader reader )
        {
            uint signature;
            try
            {
                signature = reader.ReadUInt32();

                if ( signature != startSignature )
                {
                    throw new InvalidOperationException( string.Format( "Invalid packet start signature: 0x{0:x}.", signature ) );
                }
            }
            catch ( TimeoutException )
            {
                return null;
            }
            catch ( PipeException exception )
            {
                // Only these two error codes count as the other side having gone; any other pipe
                // error propagates.
                if ( exception.ErrorCode == Constants.ERROR_BROKEN_PIPE || exception.ErrorCode == Constants.ERROR_NO_DATA )
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            catch ( EndOfStreamException )
            {
                return null;
            }

            // Starts as Unknown so that the message below can still name a kind when the kind byte
            // itself could not be read.
            PipePacketKind kind = PipePacketKind.Unknown;
            PipePacket packet;
            try
            {
                kind = (PipePacketKind) reader.ReadByte();
                // Adding a packet kind requires a case here; otherwise its packets fail with
                // "Unexpected packet kind".
                switch ( kind )
                {
                    case PipePacketKind.Start:
                        packet = new PipeStartPacket();
                        break;

                    case PipePacketKind.End:
                        packet = new PipeEndPacket();
                        break;

                    case PipePacketKind.Message:
                        packet = new PipeMessagePacket();
                        break;

                    case PipePacketKind.Ack:
                        packet = new PipeAckPacket();
                        break;

                    case PipePacketKind.Hello:
                        packet = new PipeHelloPacket();
                        break;

                    case PipePacketKind.Shutdown:
                        packet = new PipeShutdownPacket();
                        break;

                    default:
                        throw new InvalidOperationException( string.Format( "Unexpected packet kind: {0}.", kind ) );
                }

                packet.ReadContent( reader );
            }
            catch ( EndOfStreamException )
            {
                throw new EndOfStreamException( string.Format( "End of stream in the middle of a packet of kind {0}.", kind ) );
            }

            // An EndOfStreamException at this point is not rewrapped and propagates as it is.
            signature = reader.ReadUInt32();
            if ( signature != endSignature )
            {
                throw new InvalidOperationException( string.Format( "Invalid packet end signature for packet {0}: 0x{1:x}.", kind, signature ) );
            }

            return packet;
        }


        public void Write( BinaryWriter writer )
        {
            writer.Write( startSignature );
            // The kind is cast to a byte, so kind values must fit in 0 to 255.
            writer.Write( (byte) this.Kind );
            this.WriteContent( writer );
            writer.Write( endSignature );
            writer.Flush();
        }
    }
}
