/*
 * Frames every packet on the pipe as a start signature, a one-byte kind, the subclass's content
 * and an end signature. Write emits that frame and flushes. Read checks the start signature,
 * builds the subclass that matches the kind byte, lets it read its own content, then checks the
 * end signature. Read returns null when no packet begins: on a timeout, on end of stream, or on
 * pipe error 109 or 232. A stream that ends after the start signature raises EndOfStreamException
 * instead.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal abstract class PipePacket
    {
        /// <summary>
        /// These markers surround each packet, and a mismatch on either side makes Read throw
        /// rather than guess at the framing.
        /// </summary>
        private const uint startSignature = 0x12345678;
        private const uint endSignature = 0x87564321;

        public PipePacketKind Kind { get; private set; }

        protected abstract void ReadContent( BinaryReader reader );

        protected abstract void WriteContent( BinaryWriter writer );

        protected PipePacket( PipePacketKind kind )
        {
            this.Kind = kind;
        }

        [DebuggerStepThrough]
        public static PipePacket Read( BinaryReader reader )
        {
            try
            {
                // Only this first read turns timeouts and end of stream into null. Once a packet
                // has begun, those conditions propagate as errors.
                var signature = reader.ReadUInt32();
                if (signature != startSignature)
                {
                    throw new InvalidOperationException( $"Invalid packet start signature: 0x{signature:x}." );
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (PipeException ex)
            {
                var error = ex.ErrorCode;
                if (error == 109 || error == 232)
                {
                    return null;
                }
                throw;
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            var kind = PipePacketKind.Unknown;
            PipePacket packet;
            try
            {
                // The kind byte is cast straight to the enum, so any unlisted value reaches the
                // default case and throws. Unknown also throws.
                kind = (PipePacketKind) reader.ReadByte();

                switch (kind)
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
                        throw new InvalidOperationException($"Unexpected packet kind: {kind}.");
                }

                packet.ReadContent(reader);
            }
            catch (EndOfStreamException)
            {
                // Rethrown with the kind so the message shows which packet was cut short. The kind
                // stays Unknown if the kind byte itself was missing.
                throw new EndOfStreamException($"End of stream in the middle of a packet of kind {kind}.");
            }

            var signature2 = reader.ReadUInt32();
            if (signature2 != endSignature)
            {
                throw new InvalidOperationException( $"Invalid packet end signature for packet {kind}: 0x{signature2:x}." );
            }

            return packet;
        }

        public void Write( BinaryWriter writer )
        {
            writer.Write((uint)startSignature);
            writer.Write((byte)this.Kind);

            this.WriteContent(writer);

            writer.Write((uint)endSignature);

            // Flushing after each packet hands the whole frame to the underlying stream. On a
            // PipeStream, that flush calls FlushFileBuffers.
            writer.Flush();
        }
    }
}
