using System;
using System.Globalization;
using Microsoft.Win32;
using PostSharp.Platform;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// A key of the settings in the registry, as <see cref="UserSettings.OpenRegistryKey"/> hands it out. It is a
    /// platform <see cref="IRegistryKey"/> that can also write strings (dates and licence strings are kept as strings).
    /// </summary>
    public sealed class UserRegistryKey : IRegistryKey
    {
        private readonly RegistryKey key;

        private UserRegistryKey( RegistryKey key )
        {
            this.key = key;
        }

        internal static UserRegistryKey Create( RegistryKey key ) => key == null ? null : new UserRegistryKey( key );

        public string[] GetSubKeyNames() => this.key.GetSubKeyNames();

        public IRegistryKey CreateSubKey( string subKey ) => Create( this.key.CreateSubKey( subKey ) );

        public void DeleteSubKey( string subKey ) => this.key.DeleteSubKey( subKey );

        public string[] GetValueNames() => this.key.GetValueNames();

        public object GetValue( string name, object defaultValue ) => this.key.GetValue( name, defaultValue );

        public void SetValue( string name, string value ) => this.key.SetValue( name, value, RegistryValueKind.String );

        public void SetDWordValue( string name, int value ) => this.key.SetValue( name, value, RegistryValueKind.DWord );

        public void DeleteValue( string name, bool throwOnMissingSubKey ) => this.key.DeleteValue( name, throwOnMissingSubKey );

        public void Close() => this.key.Close();

        public void Dispose() => this.key.Dispose();
    }

    /// <summary>
    /// Dates in the settings keys, kept as strings in round-trip format.
    /// </summary>
    public static class RegistryKeyExtensions
    {
        /// <summary>
        /// Writes a date into a key that <see cref="UserSettings.OpenRegistryKey"/> opened for writing.
        /// </summary>
        public static void SetValueDateTime( this IRegistryKey key, string name, DateTime value )
        {
            ((UserRegistryKey) key).SetValue( name, value.ToString( "o", CultureInfo.InvariantCulture ) );
        }

        internal static bool TryGetValueDateTime( this IRegistryKey key, string name, out DateTime value )
        {
            value = default;
            return key?.GetValue( name, null ) is string s &&
                   DateTime.TryParse( s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value );
        }
    }
}
