/*
 * Carries one log message across the pipe: its severity, identifier, text, help link, source, file
 * location and inner exception text. A sender fills it through the full constructor, while
 * PipePacket.Read uses the empty constructor and then ReadContent. The fields travel in a fixed
 * order, which ReadContent and WriteContent must keep identical.
 */
using System;
using System.IO;

namespace PostSharp.Pipe
{
    /// <summary>
    /// A "message" packet, sent when a message has to be logged.
    /// </summary>
    public class PipeMessagePacket : PipePacket
    {
        public PipeMessagePacket()
            : base( PipePacketKind.Message )
        {
        }

        public PipeMessagePacket( PipeMessageSeverity severity, string messageId, string messageText,
                                  string helpLink, string source, string locationFile,
                                  int locationLine, int locationColumn, string innerException )
            : base( PipePacketKind.Message )
        {
            // Rejects both null and empty text; every other argument may be null.
            if ( string.IsNullOrEmpty( messageText ) )
                throw new ArgumentNullException( "messageText" );

            this.Source = source;
            this.Severity = severity;
            this.MessageId = messageId;
            this.LocationFile = locationFile;
            this.LocationLine = locationLine;
            this.LocationColumn = locationColumn;
            this.InnerException = innerException;
            this.HelpLink = helpLink;
            this.MessageText = messageText;
        }


        protected override void ReadContent( BinaryReader reader )
        {
            // Reads in the same order that WriteContent writes; reordering only one side would
            // shift every later field.
            this.Source = reader.ReadString();
            // Severity travels as its Int32 value and is cast back without a range check, so an
            // unknown number yields an undefined enum value.
            this.Severity = (PipeMessageSeverity) reader.ReadInt32();
            this.MessageId = reader.ReadString();
            this.LocationFile = reader.ReadString();
            this.LocationLine = reader.ReadInt32();
            this.LocationColumn = reader.ReadInt32();
            this.InnerException = reader.ReadString();
            this.HelpLink = reader.ReadString();
            this.MessageText = reader.ReadString();
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            // Null strings are written as empty strings, so after a round trip a null Source,
            // MessageId or other text field comes back empty, not null.
            writer.Write( this.Source ?? "" );
            writer.Write( (int) this.Severity );
            writer.Write( this.MessageId ?? "" );
            writer.Write( this.LocationFile ?? "" );
            writer.Write( this.LocationLine );
            writer.Write( this.LocationColumn );
            writer.Write( this.InnerException ?? "" );
            writer.Write( this.HelpLink ?? "" );
            writer.Write( this.MessageText ?? "" );
        }

        public PipeMessageSeverity Severity { get; private set; }
        public string MessageId { get; private set; }
        public string LocationFile { get; private set; }
        public int LocationLine { get; private set; }
        public int LocationColumn { get; private set; }
        public string InnerException { get; private set; }
        public string Source { get; private set; }
        public string MessageText { get; private set; }
        public string HelpLink { get; private set; }
    }
}
