namespace PostSharp.Platform
{
    /// <summary>
    /// Opens keys of the current user's or the machine's registry hive.
    /// </summary>
    public interface IRegistryService : ISystemService
    {
        IRegistryKey OpenRegistryKey( bool allUsers = false, bool writable = false, string subKey = null );

        IRegistryKey CreateRegistryKey( bool allUsers, string subKey );
    }
}
