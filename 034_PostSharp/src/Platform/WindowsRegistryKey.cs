/*
 * Wraps a Microsoft.Win32.RegistryKey behind the registry key interface and forwards each call to
 * it. Open picks HKEY_LOCAL_MACHINE for all users or HKEY_CURRENT_USER otherwise, always through
 * the 32-bit registry view, and can open a subkey beneath it. Every call that yields a key goes
 * through Create, which turns a null key into a null wrapper, so a missing key shows up as null
 * rather than an exception. Dispose and Close release the wrapped handle.
 */
using System;
using System.IO;
using PostSharp.Sdk;

namespace PostSharp.Platform
{
    internal class WindowsRegistryKey : IRegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey key;

        public static WindowsRegistryKey Open(bool allUsers = false, bool writable = false, string keyName = null)
        {
            try
            {
                // Registry32 makes a 64-bit process use the same redirected location as a 32-bit
                // one, for example under WOW6432Node for keys in HKLM\Software on 64-bit Windows.
                Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey( allUsers ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.CurrentUser,
                                                                 Microsoft.Win32.RegistryView.Registry32 );

                // Without a subkey name, the base key itself is wrapped and the caller takes
                // ownership of it.
                if ( baseKey == null || keyName == null )
                    return Create( baseKey );

                // The base key is disposed once its subkey is open; the returned wrapper owns only
                // the subkey handle.
                using ( baseKey )
                {
                    return Create( baseKey.OpenSubKey( keyName, writable ) );
                }
            }
            catch (IOException)
            {
                // An I/O error while opening yields null, the same as a missing key; any other
                // exception type passes to the caller.
                return null;
            }
        }

        /// <summary>
        /// Null in, null out; the constructor asserts a non-null key, so every wrapper is built
        /// through here.
        /// </summary>
        private static WindowsRegistryKey Create(Microsoft.Win32.RegistryKey key) =>
            key == null ? null : new WindowsRegistryKey(key);

        private WindowsRegistryKey(Microsoft.Win32.RegistryKey key)
        {
            Assertion.AssertArgumentNotNull(key, "key");

            this.key = key;
        }

        public string[] GetSubKeyNames()
        {
            string[] subKeys = this.key.GetSubKeyNames();

            return subKeys;
        }

        public IRegistryKey OpenSubKey(string subKey)
        {
            IRegistryKey subRegistryKey = Create( this.key.OpenSubKey(subKey) );

            return subRegistryKey;
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            IRegistryKey subRegistryKey = Create( this.key.OpenSubKey(name, writable) );

            return subRegistryKey;
        }

        public IRegistryKey CreateSubKey(string subkey)
        {
            IRegistryKey subRegistryKey = Create( this.key.CreateSubKey(subkey) );

            return subRegistryKey;
        }

        public void DeleteSubKey(string subKey)
        {
            // The registry API refuses to delete a key that still has subkeys; DeleteSubKeyTree
            // removes them as well.
            this.key.DeleteSubKey(subKey);
        }

        public void DeleteSubKey(string subKey, bool throwOnMissingSubKey)
        {
            this.key.DeleteSubKey(subKey, throwOnMissingSubKey);
        }

        public void DeleteSubKeyTree(string subKey)
        {
            this.key.DeleteSubKeyTree(subKey);
        }

        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey)
        {
            this.key.DeleteSubKeyTree(subKey, throwOnMissingSubKey);
        }

        public string[] GetValueNames()
        {
            string[] valueNames = this.key.GetValueNames();

            return valueNames;
        }

        public object GetValue(string name)
        {
            object value = this.key.GetValue(name);

            return value;
        }

        public object GetValue(string name, object defaultValue)
        {
            object value = this.key.GetValue(name, defaultValue);

            return value;
        }

        public void SetValue(string name, string value)
        {
            // The value kind is set explicitly, so a string is stored as REG_SZ whatever kind the
            // name held before.
            this.key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
        }

        public void SetDWordValue(string name, int value)
        {
            // An int is stored as a 32-bit DWORD, and the long in SetQWordValue as a 64-bit QWORD.
            this.key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
        }

        public void SetQWordValue(string name, long value)
        {
            this.key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.QWord);
        }

        public void DeleteValue(string name)
        {
            // The registry API throws ArgumentException if the value is missing, unlike the
            // in-memory key, which ignores a missing value.
            this.key.DeleteValue(name);
        }

        public void DeleteValue(string name, bool throwOnMissingSubKey)
        {
            this.key.DeleteValue(name, throwOnMissingSubKey);
        }

        public void Close()
        {
            this.key.Close();

        }

        /// <summary>
        /// Real registry keys support change notification, unlike the in-memory key.
        /// </summary>
        public bool CanMonitorChanges => true;

        public void Dispose()
        {
            this.key.Dispose();
        }
    }
}
