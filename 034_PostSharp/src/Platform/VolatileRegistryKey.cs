/*
 * Keeps registry keys as an in-memory tree behind IRegistryKey. Each key holds a dictionary of
 * named values and a dictionary of child keys, and nothing is persisted. Paths are split on
 * backslash or slash one segment at a time. CreateOrOpenPath walks down and creates any missing
 * key on the way, while OpenParentOf walks down without creating anything and returns null when an
 * intermediate key is absent. Deletion finds the parent through OpenParentOf and removes the last
 * path segment from its children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PostSharp.Platform
{
    internal class VolatileRegistryKey : IRegistryKey
    {
        /// <summary>
        /// Both slash directions are accepted, so "A/B" and "A\\B" reach the same key.
        /// </summary>
        private static readonly char[] separators = new char[] { '\\', '/' };
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, VolatileRegistryKey> subKeys = new Dictionary<string, VolatileRegistryKey>();

        /// <summary>
        /// No resources are held, so Dispose and Close do nothing and the key stays usable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
        }

        public string[] GetSubKeyNames()
        {
            string[] subKeyNames = this.subKeys.Keys.ToArray();

            return subKeyNames;
        }

        /// <summary>
        /// Missing keys along the path are created instead of reported, so OpenSubKey("A\\B") on an
        /// empty key creates A and B and never returns null.
        /// </summary>
        public IRegistryKey OpenSubKey(string subKey)
        {
            IRegistryKey registryKey = this.CreateOrOpenPath(subKey);

            return registryKey;
        }

        private VolatileRegistryKey CreateOrOpenKey(string subKey)
        {
            if (!this.subKeys.ContainsKey(subKey))
            {
                this.subKeys.Add(subKey, new VolatileRegistryKey());
            }

            VolatileRegistryKey registryKey = this.subKeys[subKey];

            return registryKey;
        }

        private VolatileRegistryKey OpenParentOf(string subKey)
        {
            // The split count of 2 keeps the rest of the path whole, so "A\\B\\C" yields "A" and
            // "B\\C", and the recursion handles "B\\C". Empty entries are dropped, so doubled or
            // leading separators add no level.
            string[] sections = subKey.Split(VolatileRegistryKey.separators, 2, StringSplitOptions.RemoveEmptyEntries);
            VolatileRegistryKey key;

            if (sections.Length == 2)
            {
                if (this.subKeys.ContainsKey(sections[0]))
                {
                    key = this.subKeys[sections[0]].OpenParentOf(sections[1]);
                }
                else
                {
                    // A missing intermediate key gives null, which the delete methods treat as a
                    // key that does not exist.
                    key = null;
                }
            }
            else
            {
                // With a single segment left, this key is the parent of the target.
                key = this;
            }

            return key;
        }

        private VolatileRegistryKey CreateOrOpenPath(string subKey)
        {
            string[] sections = subKey.Split(VolatileRegistryKey.separators, 2, StringSplitOptions.RemoveEmptyEntries);
            VolatileRegistryKey key;

            if (sections.Length == 2)
            {
                VolatileRegistryKey subKeyKey = this.CreateOrOpenKey(sections[0]);
                key = subKeyKey.CreateOrOpenPath(sections[1]);
            }
            else
            {
                // With a single segment, the child key is looked up or created under this key.
                key = this.CreateOrOpenKey(subKey);
            }

            return key;
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return this.CreateOrOpenPath(name);
        }

        public IRegistryKey CreateSubKey(string subKey)
        {
            return this.CreateOrOpenPath(subKey);
        }

        public void DeleteSubKey(string subKey)
        {
            VolatileRegistryKey parentKey = this.OpenParentOf(subKey);
            // The target's name is the last non-empty segment. An empty path gives an empty name.
            string name = subKey.Split(VolatileRegistryKey.separators, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;

            if (parentKey != null)
            {
                parentKey.subKeys.Remove(name);
            }
        }

        public void DeleteSubKey(string subKey, bool throwOnMissingSubKey)
        {
            VolatileRegistryKey parentKey = this.OpenParentOf(subKey);
            string name = subKey.Split(VolatileRegistryKey.separators, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;

            if (parentKey != null)
            {
                // Remove returns false when no child has that name, and only then can this throw.
                if (!parentKey.subKeys.Remove(name) && throwOnMissingSubKey)
                {
                    throw new IOException("Key cannot be deleted.");
                }
            }
            else
            {
                if (throwOnMissingSubKey)
                {
                    throw new IOException("Key does not exist.");
                }
            }
        }

        /// <summary>
        /// Descendants live inside the child's own dictionary, so removing the child from its
        /// parent drops the whole subtree at once.
        /// </summary>
        public void DeleteSubKeyTree(string subKey)
        {
            this.DeleteSubKey(subKey);
        }

        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey)
        {
            this.DeleteSubKey(subKey, throwOnMissingSubKey);
        }

        public string[] GetValueNames()
        {
            return this.values.Keys.ToArray();
        }

        public object GetValue(string name)
        {
            // A missing name yields null rather than an exception.
            object value = this.values.ContainsKey(name) ? this.values[name] : null;

            return value;
        }

        public object GetValue(string name, object defaultValue)
        {
            object value = this.values.ContainsKey(name) ? this.values[name] : defaultValue;

            return value;
        }

        /// <summary>
        /// Values are stored as objects, so setting an existing name replaces it even if the old
        /// value had another type.
        /// </summary>
        public void SetValue(string name, string value)
        {
            this.values[name] = value;
        }

        public void SetDWordValue(string name, int value)
        {
            this.values[name] = value;
        }

        public void SetQWordValue(string name, long value)
        {
            this.values[name] = value;
        }

        public void DeleteValue(string name)
        {
            this.values.Remove(name);
        }

        public void DeleteValue(string name, bool throwOnMissingSubKey)
        {
            // A missing value throws InvalidOperationException, unlike the IOException that
            // missing keys raise.
            if ( !this.values.Remove( name ) && throwOnMissingSubKey )
            {
                throw new InvalidOperationException( "Value does not exist." );
            }
        }

        public void Close()
        {
        }

        /// <summary>
        /// Changes to this in-memory tree cannot be watched, so callers are told not to try.
        /// </summary>
        public bool CanMonitorChanges => false;
    }
}
