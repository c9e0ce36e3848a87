/*
 * Answers registry requests from two in-memory key trees, one for all users and one for the
 * current user, so the real registry is never touched. Opening a subkey creates it on demand, so a
 * key is returned even for a path never written, and writable is ignored.
 */
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform
{
    internal class DisabledAccessRegistryService : IRegistryService
    {
        private readonly VolatileRegistryKey allUsersHive = new VolatileRegistryKey();
        private readonly VolatileRegistryKey thisUserHive = new VolatileRegistryKey();

        public IRegistryKey OpenRegistryKey(bool allUsers = false, bool writable = false, string subKey = null)
        {
            VolatileRegistryKey hive = allUsers ? this.allUsersHive : this.thisUserHive;
            IRegistryKey registryKey = subKey == null ? hive : hive.OpenSubKey(subKey);

            return registryKey;
        }

        public IRegistryKey CreateRegistryKey(bool allUsers, string subKey)
        {
            // Creating is the same as opening here, because opening already creates any missing
            // key along the path.
            IRegistryKey key = this.OpenRegistryKey(allUsers, writable: true, subKey: subKey);

            return key;
        }
    }
}
