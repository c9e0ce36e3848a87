/*
 * Maps a host name to HostKind case-insensitively. Null gives Default, and the three known names
 * give their members.
 */
#region Usings


#endregion

namespace PostSharp.Compiler.Client
{
    public static class HostKindParser
    {
        public static HostKind Parse(string host)
        {
            if (host == null)
            {
                return HostKind.Default;
            }

            switch (host.ToLowerInvariant())
            {
                case "managed":
                    return HostKind.Managed;

                case "native":
                    return HostKind.Native;

                case "pipeserver":
                    return HostKind.PipeServer;

                // Empty or unknown names map to Invalid instead of throwing.
                default:
                    return HostKind.Invalid;
            }
        }
    }
}
