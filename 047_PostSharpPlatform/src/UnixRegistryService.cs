/*
 * Registry service that supports no operation: every open or create call throws
 * PlatformNotSupportedException instead of returning a key or null.
 */
using System;

namespace PostSharp.Platform
{
    internal class UnixRegistryService : IRegistryService
    {
        public IRegistryKey OpenRegistryKey(bool allUsers = false, bool writable = false, string subKey = null)
        {
            throw new PlatformNotSupportedException();
        }

        public IRegistryKey CreateRegistryKey(bool allUsers, string subKey)
        {
            throw new PlatformNotSupportedException();
        }
    }
}
