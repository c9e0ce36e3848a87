/*
 * Defines the wire format shared by every pipe packet, and the factory that reads packets. Each
 * frame is a 32-bit start signature, one byte for the packet kind, the content written by the
 * subclass, and a 32-bit end signature. Read maps the kind byte to a new instance and lets that
 * instance read its own content. It returns null when the peer appears to have gone before a frame
 * starts.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal abstract class PipePacket 
    {
        /// <summary>
        /// Frame markers checked on every read; a mismatch throws InvalidOperationException.
        /// </summary>
        const uint startSignature = 0x12345678;
        const uint endSignature = 0x87654321;
        /// <summary>
        /// PipeException codes that Read treats as a disconnected peer, returning null instead of
        /// throwing.
        /// </summary>
        const int errorBrokenPipe = 109;
        const int errorNoData = 232;

        protected PipePacket( PipePacketKind kind )
        {
            this.Kind = kind;
        }

        public PipePacketKind Kind { get; private set; }

        protected abstract void ReadContent( BinaryReader reader );
        protected abstract void WriteContent( BinaryWriter writer );

        [DebuggerStepThrough]
        public static PipePacket Read( BinaryReader reader )
        {
            uint signature;
            PipePacket packet;
            // Stays Unknown if the kind byte itself cannot be read, and the end-of-stream message
            // then names Unknown.
            PipePacketKind packetKind = PipePacketKind.Unknown;

            // Only failures while reading the start signature count as a disconnection; failures
            // later in the frame are errors.
            try
            {
                signature = reader.ReadUInt32();
                if ( signature != startSignature )
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Invalid packet start signature: 0x{0:x}.", signature) );
            }
            catch ( TimeoutException )
            {
                // Server is probably disconnected, ignore it.
                return null;
            }
            catch ( PipeException ex )
            {
                int errorCode = ex.ErrorCode;
                if (errorCode == errorBrokenPipe || errorCode == errorNoData)
                {
                    // Server disconnected, ignore it.
                    return null;
                }
                
                // Some other error happened.
                throw;
            }
            catch ( EndOfStreamException )
            {
                // Server disconnected, ignore it.
                return null;
            }
            
            try
            {
                // Any byte without a case below, including the value of Unknown, throws
                // InvalidOperationException.
                packetKind = (PipePacketKind)reader.ReadByte();
                switch ( packetKind )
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
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unexpected packet kind: {0}.", packetKind));
                }

                packet.ReadContent( reader );
            }
            catch ( EndOfStreamException )
            {
                // End of stream inside a frame is rethrown with the kind in the message, instead
                // of being treated as a disconnection.
                throw new EndOfStreamException(string.Format(CultureInfo.InvariantCulture, "End of stream in the middle of a packet of kind {0}.", packetKind));
            }

            // Read outside the try block, so end of stream here propagates without the kind in the
            // message.
            signature = reader.ReadUInt32();
            if ( signature != endSignature )
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Invalid packet end signature for packet {0}: 0x{1:x}.", packetKind, signature));

            return packet;
        }
        
        /// <summary>
        /// Writes a frame in the order Read expects, then flushes the writer.
        /// </summary>
        public void Write( BinaryWriter writer )
        {
            writer.Write(startSignature);
            writer.Write( (byte) this.Kind );

            this.WriteContent( writer );

            writer.Write(endSignature);
            writer.Flush();
        }
    }
}
