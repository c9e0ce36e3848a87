/*
 * Packet kinds, stored as the single byte after each start signature.
 */
namespace PostSharp.Compiler.Client.Pipe
{
    public enum PipePacketKind : byte
    {
        Unknown,
        Start,
        Message,
        End,
        Ack,
        Hello,
        Shutdown,
    }
}
