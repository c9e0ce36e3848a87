/*
 * Carries one ClientMessage as a Message packet. WriteContent writes the message's fields in a
 * fixed order, and ReadContent reads them back in that same order into a new ClientMessage.
 * PipePacket.Read uses the parameterless constructor to build an empty packet, then ReadContent
 * fills it.
 */
using System;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeMessagePacket : PipePacket
    {
        public PipeMessagePacket() : base(PipePacketKind.Message)
        {
        }

        public PipeMessagePacket( ClientMessage message ) : base(PipePacketKind.Message)
        {
            this.Message = message;
        }

        public ClientMessage Message { get; private set; }

        protected override void ReadContent( BinaryReader reader )
        {
            // The stream holds no field names, so this order must match WriteContent exactly. A
            // null string written as "" comes back as an empty string, not as null.
            this.Message = new ClientMessage()
            {
                Source = reader.ReadString(),
                Severity = (ClientMessageSeverity) reader.ReadInt32(),
                MessageId = reader.ReadString(),
                LocationFile = reader.ReadString(),
                LocationStartLine = reader.ReadInt32(),
                LocationStartColumn = reader.ReadInt32(),
                LocationEndLine = reader.ReadInt32(),
                LocationEndColumn = reader.ReadInt32(),
                InnerException = reader.ReadString(),
                HelpLink = reader.ReadString(),
                MessageText = reader.ReadString(),
            };
        }

        protected override void WriteContent( BinaryWriter writer )
        {
            // Null strings become empty strings because BinaryWriter.Write(string) throws on null.
            writer.Write(this.Message.Source ?? "");
            writer.Write((int)this.Message.Severity);
            writer.Write(this.Message.MessageId ?? "");
            writer.Write(this.Message.LocationFile ?? "");
            writer.Write(this.Message.LocationStartLine);
            writer.Write(this.Message.LocationStartColumn);
            writer.Write(this.Message.LocationEndLine);
            writer.Write(this.Message.LocationEndColumn);
            writer.Write(this.Message.InnerException ?? "");
            writer.Write(this.Message.HelpLink ?? "");
            writer.Write(this.Message.MessageText ?? "");
        }
    }
}
