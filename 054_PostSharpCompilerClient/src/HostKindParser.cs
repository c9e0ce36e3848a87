using System;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Parses a string representing a <see cref="HostKind"/> value.
    /// </summary>
    public static class HostKindParser
    {	
        /// <summary>
        /// Parses a string that represent a <see cref="HostKind"/> enumeration value.
        /// </summary>
        /// <param name="host">A case-insensitive string that represents one of the enumeration members, or <c>null</c>.</param>
        /// <returns>The <see cref="HostKind"/> enumeration member that corresponds to <paramref name="host"/>, or
        /// <see cref="HostKind.Invalid"/> if the string is invalid, or <see cref="HostKind.Default"/>
        /// if the host is <c>null</c>.</returns>
        public static HostKind Parse(string host)
        {
            if ( host == null ) return HostKind.Default;

            switch ( host.ToLowerInvariant() )
            {
                case "netcore":
                    return HostKind.NetCore;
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
