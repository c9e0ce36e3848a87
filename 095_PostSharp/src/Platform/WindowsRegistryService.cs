/*
 * Registry service that opens keys through WindowsRegistryKey.Open and creates subkeys under a
 * hive root opened for writing.
 */
using Microsoft.Win32;

namespace PostSharp.Platform
{
    class WindowsRegistryService : IRegistryService
    {
        public IRegistryKey OpenRegistryKey(
            bool allUsers = false, 
            bool writable = false, 
            string subKey = null )
        {
            return WindowsRegistryKey.Open(allUsers, writable, subKey);
        }

        public IRegistryKey CreateRegistryKey(bool allUsers, string subKey)
        {
            // The hive root is opened writable and disposed once the subkey is created; the
            // returned subkey is a separate key that the caller owns.
            using ( var hklm = this.OpenRegistryKey( allUsers, true ) )
            {
                return hklm.CreateSubKey( subKey );
            }
        }
    }
}
