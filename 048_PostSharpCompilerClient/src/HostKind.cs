/*
 * Lists the host choices; Invalid marks unrecognised parser input.
 */
namespace PostSharp.Compiler.Client
{
    public enum HostKind
    {
        Default = 0,
        Managed = 1,
        Native = 2,
        PipeServer = 3,
        Invalid = 4,
    }
}
