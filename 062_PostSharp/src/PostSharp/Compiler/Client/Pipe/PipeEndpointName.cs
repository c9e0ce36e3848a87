/*
 * Builds the names of the per-user pipe endpoint: the pipe path, and a unique name without the
 * pipe prefix that PipeClient passes to the server and logs. Both are made from the current user's
 * SID, an "e" suffix for an administrator, the platform, the lower-cased build name and the
 * version.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed partial class PipeEndpointName
    {
        [DllImport( "shell32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool IsUserAnAdmin();
        
        /// <summary>
        /// For platform "x86", build "Release" and version "1.2.3", the unique name is
        /// postsharp-&lt;SID&gt;-x86-release-1.2.3, with "e" after the SID for an administrator,
        /// and the pipe name is that value prefixed with \\.\pipe\.
        /// </summary>
        public static PipeEndpointName Create( string platform, string build, string version )
        {
            string baseName =
                String.Join( "-", "postsharp", GetCurrentUserString(), platform, build.ToLowerInvariant(), version );

            return new PipeEndpointName( @"\\.\pipe\" + baseName, baseName );
        }

        private static string FormatHex( byte[] hash )
        {
            var sb = new StringBuilder( hash.Length * 2 );
            for ( int i = 0; i < 8; ++i )
            {
                byte c = hash[i];
                sb.AppendFormat( CultureInfo.InvariantCulture, "{0:x2}", (int) c );
            }
            return sb.ToString();
        }

        private static string GetCurrentUserString()
        {
            // The administrator suffix keeps elevated and non-elevated processes of the same user
            // on different endpoints.
            return WindowsIdentity.GetCurrent().User.ToString() + ( IsUserAnAdmin() ? "e" : "" );
        }

        PipeEndpointName( string pipeName, string eventName )
        {
            this.PipeName = pipeName;
            this.UniqueName = eventName;
        }

        public string PipeName { get; private set; }

        public string UniqueName { get; private set; }
    }
}
