/*
 * Derives per-user, per-configuration names for the pipe and its companion event. Create joins a
 * fixed prefix, the current user's SID with an admin marker, the platform, the lowercased build,
 * the version and a short hash of the host configuration file's content, so two processes share a
 * name only when all of these match. The same base name yields both the local pipe path and the
 * unique event name.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection.Emit;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PostSharp.Pipe
{
	public class PipeEndpointName
	{
		public static PipeEndpointName Create(  string platform, string build, string version, string hostConfigurationFile )
		{
			using ( MD5 md5 = System.Security.Cryptography.MD5.Create() )
			{
				// For example, platform x86, build Release and version 3.0 give
				// postsharp-<SID>-x86-release-3.0-<16 hex digits>. The file is opened and read, so
				// a missing hostConfigurationFile makes Create throw.
				string name = string.Join( "-",
					"postsharp",
					GetCurrentUserString(),
					platform,
					build.ToLowerInvariant(),
					version,
					GetFileMd5( hostConfigurationFile )
					);

				return new PipeEndpointName(
					"\\\\.\\pipe\\" + name, 
					name
					);
			}
		}


		private static string FormatHex( byte[] hash )
		{
			StringBuilder sb = new StringBuilder( hash.Length * 2 );
			// Only the first 8 hash bytes are formatted, which gives 16 lowercase hex digits, so
			// the hash array must hold at least 8 bytes.
			for (int i = 0 ; i < 8 ; i++)
			{
				byte b = hash[i];
				sb.AppendFormat( "{0:x2}", (int) b );
			}
			return sb.ToString();
		}


		private static string GetFileMd5( string fileName )
		{
			using ( FileStream fileStream = File.OpenRead( fileName ) )
			{
				using ( MD5 md5 = MD5.Create() )
				{
					return FormatHex( md5.ComputeHash( fileStream ) );
				}
			}
		}

		private static string GetCurrentUserString()
		{
			return WindowsIdentity.GetCurrent().User.ToString() 
                // Irony: we add a special suffix to the unique pipe name if the current user is Administrator.
                + ( IsUserAnAdmin() ? "e" : "" );
		}

        // From http://msdn.microsoft.com/en-us/library/bb531424(VS.85).aspx
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern bool IsUserAnAdmin();

        private PipeEndpointName(string pipeName, string eventName)
        {
            this.PipeName = pipeName;
            this.UniqueName = eventName;
        }

        public string PipeName { get; private set;}

        public string UniqueName { get; private set; }
    }
}
