/*
 * Selects whether a pipe stream acts as the client or the server side.
 */
namespace PostSharp.Compiler.Client.Pipe;

public enum PipeStreamMode
{
    Client,
    Server
}
