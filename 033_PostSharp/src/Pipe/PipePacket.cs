/*
 * Base of the pipe wire protocol: each packet is framed as a start signature, a one-byte kind,
 * subclass-specific content and an end signature. Write emits that frame and flushes. Read checks
 * the start signature, picks the subclass from the kind byte, lets it read its content and then
 * verifies the end signature. Subclasses implement only ReadContent and WriteContent, which must
 * mirror each other.
 */
using System;
using System.IO;

namespace PostSharp.Pipe
{
	public abstract class PipePacket
	{
	    const uint startSignature = 0x12345678;
		const uint endSignature = 0x87564321; 
			

		protected abstract void ReadContent( BinaryReader reader );

		protected abstract void WriteContent( BinaryWriter writer );

        protected PipePacket( PipePacketKind kind )
        {
            this.Kind = kind;
        }

		public PipePacketKind Kind { get; private set;}

		[System.Diagnostics.DebuggerStepThrough]
		public static PipePacket Read( BinaryReader reader )
		{
		    uint signature;
        
		    // A timeout, a broken-pipe or no-data pipe error, or end of stream before the start
		    // signature means no packet began, so Read returns null instead of throwing. Other
		    // pipe errors and a wrong start signature propagate.
		    try
		    {
				signature = reader.ReadUInt32();
				if ( signature != startSignature )
					throw new InvalidOperationException( String.Format( "Invalid packet start signature: 0x{0:x}.", signature ) );
		    }
		    catch(TimeoutException)
		    {
		        return null;
		    }
		    catch(PipeException pipeException)
		    {
		        const int ERROR_BROKEN_PIPE = 0x6D;
		        const int ERROR_NO_DATA = 0xE8;
		        if (pipeException.ErrorCode == ERROR_BROKEN_PIPE || pipeException.ErrorCode == ERROR_NO_DATA)
		            return null;
		        throw;
		    }
		    catch(EndOfStreamException)
		    {
		        return null;
		    }
			
		    PipePacketKind kind = PipePacketKind.Unknown;
		    PipePacket packet;
            try
		    {
				// Kind is read as a single byte, so every kind value must fit in a byte; an
				// unrecognized value throws InvalidOperationException.
				kind = (PipePacketKind)reader.ReadByte();
            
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
						throw new InvalidOperationException( String.Format( "Unexpected packet kind: {0}.", kind ) );
				}
            
				packet.ReadContent( reader );
            }
            catch (EndOfStreamException)
            {
                // Unlike end of stream before the start signature, running out in the middle of a
                // packet is an error; it is rethrown with the kind that was being read.
                throw new EndOfStreamException( String.Format( "End of stream in the middle of a packet of kind {0}.", kind ));
            }

            
            signature = reader.ReadUInt32();
            if ( signature != endSignature )
                throw new InvalidOperationException( String.Format( "Invalid packet end signature for packet {0}: 0x{1:x}.", kind, signature ) );

            return packet;
		}

        public void Write( BinaryWriter writer )
        {
            writer.Write( startSignature );
            writer.Write( (byte)this.Kind );

            this.WriteContent( writer );

            writer.Write( endSignature );
            writer.Flush();
        }

	}
}
