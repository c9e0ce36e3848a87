using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
    /// <summary>
    /// The user setting that the package reads and writes beyond those of <see cref="UserSettings"/>: whether the
    /// Learning Hub opens by itself with the next solution (once; the package clears it when it opens the window). Kept
    /// in the same registry key as the other settings.
    /// </summary>
    public static class PackageUserSettings
    {
        private const string autoDisplayLearnToolWindowUserName = "AutoDisplayLearnToolWindowUser";

        extension( UserSettings )
        {
            public static bool AutoDisplayLearnToolWindowUser
            {
                get
                {
                    using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, false ) )
                    {
                        return !( key?.GetValue( autoDisplayLearnToolWindowUserName, null ) is int i ) || i != 0;
                    }
                }
                set
                {
                    using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
                    {
                        ( (UserRegistryKey) key ).SetDWordValue( autoDisplayLearnToolWindowUserName, value ? 1 : 0 );
                    }
                }
            }
        }
    }
}
