/*
 * Wraps a Win32 RegistryKey behind IRegistryKey and forwards each call to the wrapped key. Open
 * picks the local-machine or current-user hive, always opens it through the 32-bit registry view,
 * and optionally opens a subkey inside it. Any path that yields no key returns null instead of a
 * wrapper, and subkeys opened or created through the wrapper are wrapped the same way. Closing or
 * disposing the wrapper closes or disposes the underlying key.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PostSharp.Platform
{
    class WindowsRegistryKey : IRegistryKey
    {
        private readonly RegistryKey key;

        public static WindowsRegistryKey Open(
            bool allUsers = false, 
            bool writable = false, 
            string keyName = null )
        {
            // allUsers selects the local-machine hive; otherwise the current-user hive is used.
            RegistryHive hive;
            if ( allUsers )
            {
                hive = RegistryHive.LocalMachine;
            }
            else
            {
                hive = RegistryHive.CurrentUser;
            }

            try
            {
                // The 32-bit view is used for every process, so a 64-bit process reads and writes
                // the same keys as a 32-bit one.
                var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);

                // Without a keyName the base key itself is wrapped and handed to the caller, who
                // then owns it. With a keyName the base key is disposed once the subkey is open.
                if ( baseKey == null || keyName == null )
                    return Create( baseKey );

                using ( baseKey )
                {
                    // The framework's OpenSubKey returns null for a missing subkey, which Create
                    // turns into a null result.
                    return Create( baseKey.OpenSubKey( keyName, writable ) );
                }
            }
            catch ( IOException )
            {
                // An IOException while opening is reported as a null key; other exception types
                // still propagate.
                return null;
            }
        }

        /// <summary>
        /// Single null check used by every method that opens or creates a key, so none of them ever
        /// wraps a missing key.
        /// </summary>
        private static WindowsRegistryKey Create(RegistryKey key)
        {
            if (key != null)
                return new WindowsRegistryKey(key);

            return null;
        }

        private WindowsRegistryKey(RegistryKey key)
        {
            this.key = key;
        }

        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }

        public IRegistryKey OpenSubKey(string subKey)
        {
            return Create(key.OpenSubKey(subKey));
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return Create(key.OpenSubKey(name, writable));
        }

        public IRegistryKey CreateSubKey(string subkey)
        {
            return Create(key.CreateSubKey(subkey));
        }

        public void DeleteSubKey(string subKey)
        {
            key.DeleteSubKey(subKey);
        }

        public void DeleteSubKey(string subKey, bool throwOnMissingSubKey)
        {
            key.DeleteSubKey(subKey, throwOnMissingSubKey);
        }

        public void DeleteSubKeyTree(string subkey)
        {
            key.DeleteSubKeyTree(subkey);
        }

        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey)
        {
            key.DeleteSubKeyTree(subKey, throwOnMissingSubKey);
        }

        public string[] GetValueNames()
        {
            return key.GetValueNames();
        }

        public object GetValue(string name)
        {
            return key.GetValue(name);
        }

        public object GetValue(string name, object defaultValue)
        {
            return key.GetValue(name, defaultValue);
        }

        public void SetValue(string name, string value)
        {
            // Each typed setter states the registry value kind explicitly instead of letting it be
            // inferred from the .NET type.
            key.SetValue(name, value, RegistryValueKind.String);
        }

        public void SetDWordValue( string name, int value )
        {
            key.SetValue( name, value, RegistryValueKind.DWord );
        }

        public void SetQWordValue(string name, long value)
        {
            key.SetValue(name, value, RegistryValueKind.QWord);
        }

        public void DeleteValue(string name)
        {
            key.DeleteValue(name);
        }

        public void DeleteValue(string name, bool throwOnMissingSubKey)
        {
            key.DeleteValue(name, throwOnMissingSubKey);
        }

        public void Close()
        {
            key.Close();
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}
