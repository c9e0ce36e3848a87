using System;
using System.Globalization;
using Microsoft.Win32;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Dates in the registry, stored as strings in round-trip format.
    /// </summary>
    internal static class RegistryKeyExtensions
    {
        /// <summary>
        /// Reads a date; <c>null</c> if the value is missing or is no date.
        /// </summary>
        public static DateTime? GetValueDateTime( this RegistryKey key, string name )
        {
            return key.GetValue( name ) is string s &&
                   DateTime.TryParse( s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value )
                ? value
                : (DateTime?) null;
        }

        public static void SetValueDateTime( this RegistryKey key, string name, DateTime value )
        {
            key.SetValue( name, value.ToString( "o", CultureInfo.InvariantCulture ), RegistryValueKind.String );
        }
    }
}
