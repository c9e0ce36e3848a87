/*
 * Builds the pipe name shared by a client and its server from the user's security identifier, an
 * administrator marker, the platform, the build configuration and a version. PipeName is the full
 * Windows pipe path, and UniqueName is the same text without the prefix, which PipeSync uses to
 * name its mutexes and events. Both sides must compute the same string to meet.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Identifies a PostSharp named pipe.
    /// </summary>
    internal sealed class PipeEndpointName
    {
        /// <summary>
        /// Calls the Windows shell function that reports whether the current user is an
        /// administrator.
        /// </summary>
        [DllImport("shell32.dll"), SuppressUnmanagedCodeSecurity]
        private static extern bool IsUserAnAdmin();

        public static PipeEndpointName Create( string platform, string build, string version )
        {
            //
            // IMPORTANT: PipeEndpointName.Create is important for the server-side code AS WELL.
            // DO NOT CHANGE THIS METHOD WITHOUT MODIFYING THE SERVER CODE ACCORDINGLY.
            //

            // calculate an unique identifier out of all used transports, versions, user + admin/non-admin
            string name = string.Join( "-",
                new[] { "postsharp", GetCurrentUserString(), platform, build.ToLowerInvariant(), version } );

            // For example, platform "4.0-x86", build "Release" and version "4.3.27" give the
            // unique name postsharp-SID-4.0-x86-release-4.3.27, where SID is the user's
            // identifier, and a pipe name with \\.\pipe\ in front.
            return new PipeEndpointName( @"\\.\pipe\" + name, name );
        }

        private static string FormatHex( byte[] hash )
        {
            // Format hex digest
            StringBuilder output = new StringBuilder( hash.Length * 2 );
            // Only the first eight bytes are formatted, giving 16 lowercase hex digits; the hash
            // must have at least eight bytes.
            for ( int i = 0; i < 8; i++ )
            {
                byte data = hash[i];
                output.AppendFormat( "{0:x2}", (int) data );
            }

            return output.ToString();
        }

        /// <summary>
        /// Returns the text "null" for a null name; otherwise hashes the file contents with
        /// MD5Managed and keeps the short hex form.
        /// </summary>
        private static string GetFileMd5( string fileName )
        {
            if ( fileName == null )
            {
                return "null";
            }

            string md5;
            using ( var stream = File.OpenRead( fileName ) )
            {
                using ( MD5Managed hasher = new MD5Managed() )
                {
                    md5 = FormatHex( hasher.ComputeHash( stream ) );
                }
            }

            return md5;
        }

        private static string GetCurrentUserString()
        {
            // An administrator gets an "e" after the identifier, so the same user gets separate
            // pipes with and without administrator rights.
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
