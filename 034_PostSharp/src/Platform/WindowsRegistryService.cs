/*
 * Opens keys in the real Windows registry through WindowsRegistryKey. Creating a key opens the
 * hive root writable, creates or opens the subkey under it, and disposes of the root before the
 * subkey is returned.
 */
namespace PostSharp.Platform
{
    internal class WindowsRegistryService : IRegistryService
    {
        public IRegistryKey OpenRegistryKey(bool allUsers = false, bool writable = false, string subKey = null)
        {
            IRegistryKey registryKey = WindowsRegistryKey.Open(allUsers, writable, subKey);

            return registryKey;
        }

        public IRegistryKey CreateRegistryKey(bool allUsers, string subKey)
        {
            using (IRegistryKey baseKey = this.OpenRegistryKey(allUsers, writable: true, subKey: null))
            {
                return baseKey.CreateSubKey(subKey);
            }
        }
    }
}
