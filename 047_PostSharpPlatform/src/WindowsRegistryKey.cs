/*
 * Wraps a Microsoft.Win32 RegistryKey behind IRegistryKey, forwarding each member to the wrapped
 * key. Open picks the current-user or local-machine hive in the 64-bit view. Create turns a null
 * key into a null wrapper, so callers test a single result for a missing key. Close and Dispose
 * act on the wrapped key.
 */
using System;
using Microsoft.Win32;

namespace PostSharp.Platform
{
    internal class WindowsRegistryKey : IRegistryKey
    {
        private readonly RegistryKey key;

        /// <summary>
        /// Returns the hive root when keyName is null, or else the named subkey, opened read-only
        /// unless writable is true. Returns null when the subkey does not exist or an IOException
        /// is raised.
        /// </summary>
        public static WindowsRegistryKey Open(bool allUsers = false, bool writable = false, string keyName = null)
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64);

                // With no keyName the base key itself is wrapped and left open, because the caller
                // now owns it.
                if (baseKey == null || keyName == null)
                {
                    return Create(baseKey);
                }

                // The base key is disposed once the subkey is opened, so the returned wrapper
                // holds only the subkey.
                using (baseKey)
                {
                    return Create(baseKey.OpenSubKey(keyName, writable));
                }
            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }

        private static WindowsRegistryKey Create(RegistryKey key)
        {
            return key != null ? new WindowsRegistryKey(key) : null;
        }

        private WindowsRegistryKey(RegistryKey key)
        {
            this.key = key;
        }

        public string[] GetSubKeyNames()
        {
            return this.key.GetSubKeyNames();
        }

        /// <summary>
        /// Subkey lookups and creation go through Create, so a missing subkey yields null rather
        /// than a wrapper around null.
        /// </summary>
        public IRegistryKey OpenSubKey(string subKey)
        {
            return Create(this.key.OpenSubKey(subKey));
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return Create(this.key.OpenSubKey(name, writable));
        }

        public IRegistryKey CreateSubKey(string subkey)
        {
            return Create(this.key.CreateSubKey(subkey));
        }

        public void DeleteSubKey(string subKey)
        {
            this.key.DeleteSubKey(subKey);
        }

        public void DeleteSubKey(string subKey, bool throwOnMissingSubKey)
        {
            this.key.DeleteSubKey(subKey, throwOnMissingSubKey);
        }

        public void DeleteSubKeyTree(string subkey)
        {
            this.key.DeleteSubKeyTree(subkey);
        }

        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey)
        {
            this.key.DeleteSubKeyTree(subKey, throwOnMissingSubKey);
        }

        public string[] GetValueNames()
        {
            return this.key.GetValueNames();
        }

        public object GetValue(string name)
        {
            return this.key.GetValue(name);
        }

        public object GetValue(string name, object defaultValue)
        {
            return this.key.GetValue(name, defaultValue);
        }

        public void SetValue(string name, string value)
        {
            // Each setter passes an explicit kind, so a string, int or long is stored as String,
            // DWord or QWord rather than leaving the registry to infer the type.
            this.key.SetValue(name, value, RegistryValueKind.String);
        }

        public void SetDWordValue(string name, int value)
        {
            this.key.SetValue(name, value, RegistryValueKind.DWord);
        }

        public void SetQWordValue(string name, long value)
        {
            this.key.SetValue(name, value, RegistryValueKind.QWord);
        }

        public void DeleteValue(string name)
        {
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

        public void Dispose()
        {
            this.key.Dispose();
        }
    }
}
