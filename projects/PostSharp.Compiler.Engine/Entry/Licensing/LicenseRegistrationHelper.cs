using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PostSharp.Sdk.Extensibility.Licensing.Helpers
{
    /// <summary>
    /// Anonymous hashes of the current user and machine, written with licence audits.
    /// </summary>
    public static class LicenseRegistrationHelper
    {
        public static long GetCurrentUserHash() => ComputeStringHash64( Environment.UserName );

        public static long GetCurrentMachineHash()
        {
            string machineId = null;
            try
            {
                machineId = Registry.GetValue( @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null ) as string;
            }
            catch ( Exception e ) when ( e is System.Security.SecurityException || e is System.IO.IOException )
            {
            }

            return ComputeStringHash64( machineId ?? Environment.MachineName );
        }

        private static long ComputeStringHash64( string s )
        {
            using ( SHA256 sha256 = SHA256.Create() )
            {
                return BitConverter.ToInt64( sha256.ComputeHash( Encoding.UTF8.GetBytes( s ) ), 0 );
            }
        }
    }
}
