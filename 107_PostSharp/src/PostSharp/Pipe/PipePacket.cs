/*
 * Frames every packet as a 4-byte start signature, a kind byte, the subclass's content and a
 * 4-byte end signature. Write produces this frame, and the static Read checks it, picks the
 * subclass by kind and lets it read its own content. Read returns null only when the stream ends
 * or times out before a packet starts: a timeout, pipe error 109 or 232, or end of stream while
 * reading the start signature. A bad signature, an unknown kind or a stream that ends partway
 * through a packet raises an exception instead.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Pipe
{

    public abstract class PipePacket
    {
        /// <summary>
        /// BinaryWriter writes these values little-endian, and BinaryReader reads them back the
        /// same way, so both ends must use these classes.
        /// </summary>
        private const uint startSignature = 0x12345678;
        private const uint endSignature = 0x87564321;

        public PipePacketKind Kind { get; private set; }

        protected PipePacket( PipePacketKind kind )
        {
            this.Kind = kind;
        }

        [DebuggerStepThrough]
        public static PipePacket Read( BinaryReader reader )
        {
            uint sig;

            try
            {
                sig = reader.ReadUInt32();
                if ( sig != startSignature )
                {
                    // This exception is not caught by the handlers below and reaches the caller.
                    throw new InvalidOperationException( $"Invalid packet start signature: 0x{sig:x}." );
                }
            }
            catch ( TimeoutException )
            {
                return null;
            }
            catch ( PipeException exception )
            {
                if ( exception.ErrorCode == 109 || exception.ErrorCode == 232 ) // 'the pipe has been ended'
                {
                    return null;
                }
                else
                {
                    // Pipe errors other than these two codes reach the caller.
                    throw;
                }
            }
            catch ( EndOfStreamException )
            {
                return null;
            }


            // Starting at Unknown gives the message below a value when the kind byte itself is
            // missing.
            PipePacketKind kind = PipePacketKind.Unknown;
            PipePacket packet;


            try
            {
                kind = (PipePacketKind) reader.ReadByte();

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
                        throw new InvalidOperationException( $"Unexpected packet kind: {kind}." );
                }

                packet.ReadContent( reader );
            }
            catch ( EndOfStreamException )
            {
                // Ending after a valid start signature means a cut-off packet, so this is an error
                // rather than a null result.
                throw new EndOfStreamException( $"End of stream in the middle of a packet of kind {kind}." );
            }


            // This read sits outside the try above, so end of stream here comes out as a plain
            // EndOfStreamException.
            sig = reader.ReadUInt32();
            if ( sig != endSignature )
            {
                throw new InvalidOperationException( $"Invalid packet end signature for packet {kind}: 0x{sig:x}." );
            }

            return packet;
        }

        protected abstract void ReadContent( BinaryReader reader );

        public void Write( BinaryWriter writer )
        {
            writer.Write( startSignature );
            // The kind is written as one byte, so only kinds whose values fit in a byte round-trip
            // correctly.
            writer.Write( (byte) this.Kind );
            this.WriteContent( writer );
            writer.Write( endSignature );
            writer.Flush();
        }

        protected abstract void WriteContent( BinaryWriter writer );
    }
}
