/*
 * Hands out WindowsRegistryKey wrappers. CreateRegistryKey opens the hive root writable, creates
 * the subkey under it, and disposes the root while returning the new key.
 */
namespace PostSharp.Platform
{
    internal class WindowsRegistryService : IRegistryService
    {
        public IRegistryKey OpenRegistryKey(bool allUsers = false, bool writable = false,
                                            string subKey = null)
        {
            return WindowsRegistryKey.Open(allUsers, writable, subKey);
        }

        public IRegistryKey CreateRegistryKey(bool allUsers, string subKey)
        {
            using (IRegistryKey allUsersKey = this.OpenRegistryKey(allUsers, true))
            {
                return allUsersKey.CreateSubKey(subKey);
            }
        }
    }
}
