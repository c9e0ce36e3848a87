/*
 * A packet that carries one diagnostic message: severity, identifier, text, help link, source, a
 * file location given as start and end line and column, and inner exception text. WriteContent and
 * ReadContent must keep exactly the same field order, since nothing on the wire marks the fields.
 * Null strings are written as empty ones, so after a round trip every unset string reads back as
 * "". The full constructor requires messageText to be neither null nor empty.
 */
using System;
using System.IO;

namespace PostSharp.Pipe
{
    public class PipeMessagePacket : PipePacket
    {
        public PipeMessagePacket() : base( PipePacketKind.Message )
        {
        }

        public PipeMessagePacket( PipeMessageSeverity severity, string messageId, string messageText, string helpLink, string source, string locationFile, int locationStartLine, int locationStartColumn, int locationEndLine, int locationEndColumn, string innerException ) : base( PipePacketKind.Message )
        {
            // An empty string is refused here too, even though the exception type names only null.
            if ( string.IsNullOrEmpty( messageText ) )
            {
                throw new ArgumentNullException( "messageText" );
            }

            this.Source = source;
            this.Severity = severity;
            this.MessageId = messageId;
            this.LocationFile = locationFile;
            this.LocationStartLine = locationStartLine;
            this.LocationStartColumn = locationStartColumn;
            this.LocationEndLine = locationEndLine;
            this.LocationEndColumn = locationEndColumn;
            this.InnerException = innerException;
            this.HelpLink = helpLink;
            this.MessageText = messageText;
        }

        protected override void ReadContent( BinaryReader reader )
        {
            this.Source = reader.ReadString();
            // The cast does not check that the number is a defined severity, so any integer read
            // is kept as is.
            this.Severity = (PipeMessageSeverity)reader.ReadInt32();
            this.MessageId = reader.ReadString();
            this.LocationFile = reader.ReadString();
            this.LocationStartLine = reader.ReadInt32();
            this.LocationStartColumn = reader.ReadInt32();
            this.LocationEndLine = reader.ReadInt32();
            this.LocationEndColumn = reader.ReadInt32();
            this.InnerException = reader.ReadString();
            this.HelpLink = reader.ReadString();
            this.MessageText = reader.ReadString();
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            // Null strings become "" because BinaryWriter cannot write a null string.
            writer.Write( this.Source ?? "" );
            writer.Write( (int)this.Severity );
            writer.Write( this.MessageId ?? "" );
            writer.Write( this.LocationFile ?? "" );
            writer.Write( this.LocationStartLine );
            writer.Write( this.LocationStartColumn );
            writer.Write( this.LocationEndLine );
            writer.Write( this.LocationEndColumn );
            writer.Write( this.InnerException ?? "" );
            writer.Write( this.HelpLink ?? "" );
            writer.Write( this.MessageText ?? "" );
        }

        public PipeMessageSeverity Severity { get; private set; }
        public string MessageId { get; private set; }
        public string LocationFile { get; private set; }
        public int LocationStartLine { get; private set; }
        public int LocationStartColumn { get; private set; }
        public int LocationEndLine { get; private set; }
        public int LocationEndColumn { get; private set; }
        public string InnerException { get; private set; }
        public string Source { get; private set; }
        public string MessageText { get; private set; }
        public string HelpLink { get; private set; }
    }
}
