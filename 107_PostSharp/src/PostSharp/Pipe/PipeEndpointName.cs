/*
 * Derives the names used by both ends of the pipe from the current user's security identifier, an
 * elevation marker, platform, build, version and a hash of the host configuration file's contents.
 * The same user, configuration and file therefore always give the same names, and a change to any
 * of them gives different ones. PipeName is the full local pipe path, and UniqueName is the bare
 * name used for the event in PipeEndpoint.GetPipeAvailableWaitHandle. For example, an elevated
 * user gives the form "postsharp-<sid>e-<platform>-<build>-<version>-<16 hex digits>".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PostSharp.Pipe
{
    public class PipeEndpointName
    {
        [ DllImport( "shell32.dll" ) ]
        [ SuppressUnmanagedCodeSecurity ]
        private static extern bool IsUserAnAdmin();

        public static PipeEndpointName Create( string platform, string build, string version, string hostConfigurationFile )
        {
            using ( MD5 md5 = MD5.Create() )
            {
                string name = string.Join( "-",
                                           new[]
                                               {
                                                   "postsharp",
                                                   GetCurrentUserString(),
                                                   platform,
                                                   build.ToLowerInvariant(),
                                                   version,
                                                   GetFileMd5( hostConfigurationFile )
                                               } );
                return new PipeEndpointName( @"\\.\pipe\" + name, name );
            }
        }

        private static string FormatHex( byte[] hash )
        {
            StringBuilder builder = new StringBuilder( hash.Length * 2 );

            // Only the first 8 hash bytes are formatted, giving 16 lowercase hex characters; a
            // hash shorter than 8 bytes would throw.
            for ( int i = 0; i < 8; i++ )
            {
                byte b = hash[i];
                builder.AppendFormat( "{0:x2}", (int) b );
            }

            return builder.ToString();
        }

        private static string GetFileMd5( string fileName )
        {
            // A host configuration file that cannot be opened makes Create throw.
            using ( FileStream fileStream = File.OpenRead( fileName ) )
            using ( MD5 md5 = MD5.Create() )
            {
                return FormatHex( md5.ComputeHash( fileStream ) );
            }
        }

        private static string GetCurrentUserString()
        {
            // The "e" suffix is added when IsUserAnAdmin reports true, so elevated and
            // non-elevated sessions of one user get different pipes.
            return WindowsIdentity.GetCurrent().User + ( IsUserAnAdmin() ? "e" : "" );
        }

        private PipeEndpointName( string pipeName, string eventName )
        {
            this.PipeName = pipeName;
            this.UniqueName = eventName;
        }

        public string PipeName { get; private set; }

        public string UniqueName { get; private set; }
    }
}
