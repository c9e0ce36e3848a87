/*
 * Maps an optional host name to a HostKind, ignoring letter case.
 */
namespace PostSharp.Compiler.Client
{
    public static class HostKindParser
    {
        public static HostKind Parse(string host)
        {
            // A null name yields Default rather than Invalid, so an omitted host differs from an
            // unknown one.
            if (host == null)
            {
                return HostKind.Default;
            }
            else
            {
                // Invariant lowering lets "Native" and "NATIVE" both match, but "default" has no
                // case and yields Invalid.
                switch (host.ToLowerInvariant())
                {
                    case "managed":
                        return HostKind.Managed;

                    case "native":
                        return HostKind.Native;

                    case "pipeserver":
                        return HostKind.PipeServer;

                    default:
                        return HostKind.Invalid;
                }
            }
        }
    }
}
