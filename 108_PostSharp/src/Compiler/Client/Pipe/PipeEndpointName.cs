/*
 * Builds the names a client and server share: a unique name made of "postsharp", the user's SID
 * with "e" appended for administrators, the platform, the lower-cased build name and the version,
 * joined by hyphens. The pipe path is that name under \\.\pipe\. The unique name is also used for
 * the availability event and the startup mutex.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeEndpointName
    {
        public static PipeEndpointName Create(string platform, string build, string version)
        {
            // Example: platform "x86", build "Release" and version "4.2.17" give a name ending in
            // "-x86-release-4.2.17".
            var uniqueName = string.Join("-", "postsharp", GetCurrentUserString(), platform, build.ToLowerInvariant(), version);
            return new PipeEndpointName(@"\\.\pipe\" + uniqueName, uniqueName);
        }

        private static string FormatHex(byte[] hash)
        {
            var hex = new StringBuilder(hash.Length*2);
            for (int i = 0; i < 8; i++)
            {
                var b = hash[i];
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        private static string GetFileMd5(string fileName)
        {
            if (fileName == null)
                return "null";

            using (var stream = File.OpenRead(fileName))
            {
                using (var md5 = new MD5Managed())
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return FormatHex(hash);
                }
            }
        }

        [DllImport("shell32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern bool IsUserAnAdmin();

        private static string GetCurrentUserString()
        {
            // The "e" suffix gives administrator processes different names from ordinary processes
            // of the same user, so the two never share a server.
            return WindowsIdentity.GetCurrent().User + (IsUserAnAdmin() ? "e": "");
        }

        private PipeEndpointName(string pipeName, string eventName)
        {
            this.PipeName = pipeName;
            this.UniqueName = eventName;
        }

        public string PipeName { get; private set; }
        public string UniqueName { get; private set; }
    }
}
