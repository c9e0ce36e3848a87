/*
 * Severity levels for a client message, sent over the pipe as an int.
 */
namespace PostSharp.Compiler.Client
{
    public enum ClientMessageSeverity
    {
        Debug,
        Verbose,
        Info,
        ImportantInfo,
        CommandLine,
        Warning,
        Error,
        Fatal
    }
}
