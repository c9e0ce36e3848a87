/*
 * Holds an extension package's identity and version requirements in read-only properties. Only the
 * internal constructor sets them, so the values are fixed after creation. The utilities compare
 * installed copies against RequiredVersion and search folders for KeyFileName.
 */
using System;

namespace PostSharp.HQ.Vsx
{
    public sealed class VsxPackage
    {
        internal VsxPackage(
            string id,
            string name,
            bool allUsers,
            string keyFileName, 
            Version requiredVersion,
            string searchTerm,
            Version requiredVsVersion)
        {
            this.Id = id;
            this.Name = name;
            this.AllUsers = allUsers;
            this.KeyFileName = keyFileName;
            this.RequiredVersion = requiredVersion;
            this.SearchTerm = searchTerm;
            this.RequiredVsVersion = requiredVsVersion;
        }

        public string KeyFileName { get; private set; }

        /// <summary>
        /// Minimum version: an installed copy counts only when its registry or file version
        /// compares greater than or equal to this.
        /// </summary>
        public Version RequiredVersion { get; private set; }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public bool AllUsers { get; private set; }

        public string SearchTerm { get; private set; }

        public Version RequiredVsVersion { get; private set; }
    }
}
