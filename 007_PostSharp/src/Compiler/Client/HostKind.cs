/*
 * Host kinds a client can name, with Invalid as the last value.
 */
namespace PostSharp.Compiler.Client
{
    public enum HostKind
    {
        Default,
        Managed,
        Native,
        PipeServer,
        Invalid
    }
}
