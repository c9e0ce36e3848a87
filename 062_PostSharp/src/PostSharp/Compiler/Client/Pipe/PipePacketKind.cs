/*
 * Packet kinds stored in one byte; Unknown is zero, so a zeroed byte reads as Unknown.
 */
namespace PostSharp.Compiler.Client.Pipe;

public enum PipePacketKind : byte
{
    Unknown,
    Start,
    Message,
    End,
    Ack,
    Hello,
    Shutdown
}
