using System.Windows.Documents;
using PostSharp.Sdk.User;

namespace PostSharp.UI
{
    /// <summary>
    /// What the 2.0 settings windows call and no part holds: replacing the content of a text, and the settings of the
    /// main window's check boxes that the engine's <see cref="UserSettings"/> reads (licence messages) or lacks (new
    /// version messages), kept in the same registry key.
    /// </summary>
    public static class UserInterfaceExtensions
    {
        /// <summary>Replaces the inlines by <paramref name="items"/> (texts become runs).</summary>
        public static void Set( this InlineCollection inlines, params object[] items )
        {
            inlines.Clear();

            foreach ( object item in items )
            {
                if ( item is Inline inline )
                {
                    inlines.Add( inline );
                }
                else
                {
                    inlines.Add( new Run( item?.ToString() ) );
                }
            }
        }

        extension( UserSettings )
        {
            /// <summary>Whether the program tells of new versions (value <c>UpdateMessageDisabled</c>).</summary>
            public static bool UpdateMessageDisabled
            {
                get => GetInt( "UpdateMessageDisabled" ) != 0;
                set => SetInt( "UpdateMessageDisabled", value ? 1 : 0 );
            }

            /// <summary>Sets what <see cref="UserSettings.LicenseMessagesDisabled"/> reads.</summary>
            public static void SetLicenseMessagesDisabled( bool value ) => SetInt( "LicenseMessagesDisabled", value ? 1 : 0 );
        }

        private static int GetInt( string name )
        {
            using ( var key = UserSettings.OpenRegistryKey( false, false ) )
            {
                return key?.GetValue( name, null ) is int i ? i : 0;
            }
        }

        private static void SetInt( string name, int value )
        {
            using ( var key = UserSettings.OpenRegistryKey( false, true ) )
            {
                key.SetDWordValue( name, value );
            }
        }
    }
}
