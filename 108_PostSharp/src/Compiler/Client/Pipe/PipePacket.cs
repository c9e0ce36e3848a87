/*
 * Defines the wire frame shared by all pipe packets: a 4-byte start signature, one byte for the
 * kind, the subclass payload, and a 4-byte end signature. Write emits the frame and calls
 * WriteContent for the payload. Read checks both signatures, creates the subclass that matches the
 * kind byte and lets its ReadContent consume the payload. Read reports a clean end of the pipe as
 * null, and corruption or truncation inside a frame as an exception.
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
        /// The two signatures bracket every packet. A mismatch when reading means the stream is out
        /// of step with packet boundaries.
        /// </summary>
        private const uint startSignature = 0x12345678;
        private const uint endSignature = 0x87654321;

        protected abstract void ReadContent(BinaryReader reader);
        protected abstract void WriteContent(BinaryWriter writer);

        protected PipePacket(PipePacketKind kind)
        {
            this.Kind = kind;
        }

        public PipePacketKind Kind { get; private set; }

        [DebuggerStepThrough]
        public static PipePacket Read(BinaryReader reader)
        {
            uint startSignature_read;

            try
            {
                startSignature_read = reader.ReadUInt32();
                if (startSignature_read != PipePacket.startSignature)
                {
                    throw new InvalidOperationException(string.Format("Invalid packet start signature: 0x{0:x}.",
                                                                      startSignature_read));
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
// ReSharper disable once RedundantCatchClause
            catch (PipeException ex)
            {
                switch (ex.ErrorCode)
                {
                    // ERROR_BROKEN_PIPE
                    // ERROR_NO_DATA 
                    case 109:
                    case 232:
                        return null;

                    default:
                        throw;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            // Starts as Unknown so that the truncation message can name a kind even if the kind
            // byte itself was never read.
            PipePacketKind kind = PipePacketKind.Unknown;

            PipePacket packet;
            try
            {
                kind = (PipePacketKind) reader.ReadByte();

                // Each kind maps to its own subclass. An unlisted kind byte throws
                // InvalidOperationException before any payload is read.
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
                        throw new InvalidOperationException(string.Format("Unexpected packet kind: {0}.", kind));
                }

                // ReadContent must consume exactly the bytes WriteContent produced, or the
                // end-signature check below fails.
                packet.ReadContent(reader);
            }
            catch (EndOfStreamException)
            {
                throw new EndOfStreamException(string.Format("End of stream in the middle of a packet of kind {0}.",
                                                             kind));
            }

            // The start-signature variable is reused to hold the end signature read here.
            startSignature_read = reader.ReadUInt32();
            if (startSignature_read != PipePacket.endSignature)
            {
                throw new InvalidOperationException(string.Format("Invalid packet end signature for packet {0}: 0x{1:x}.",
                                                                  kind, startSignature_read));
            }

            return packet;
        }

        /// <summary>
        /// Writes the frame in the order Read expects and flushes, so the peer can read the whole
        /// packet at once.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(PipePacket.startSignature);
            writer.Write((byte) this.Kind);
            this.WriteContent(writer);
            writer.Write(PipePacket.endSignature);

            writer.Flush();
        }
    }
}
