/*
 * Describes one Visual Studio extension package: its identity, the file and version used to detect
 * it, where it can be obtained, and which Visual Studio versions it targets. The two internal
 * constructors pick one of two support rules, either an open-ended minimum version or an explicit
 * list of versions, and IsVsSupported applies whichever rule was set. The private constructor
 * assigns every property once, and the private setters keep them fixed afterwards.
 */
using System;
using System.Linq;

namespace PostSharp.HQ.Vsx
{
    public sealed class VsxPackage
    {
        /// <summary>
        /// The supported set is empty, so IsVsSupported matches minimalVsVersion and later ones.
        /// </summary>
        internal VsxPackage(string id, string name, bool allUsers, string keyFileName,
                            Version requiredVersion,
                            string searchTerm, string localVsixFileName,
                            Version minimalVsVersion) : this(id, name, allUsers, keyFileName, requiredVersion, searchTerm,
                                                             localVsixFileName, minimalVsVersion, new Version[0])
        {
        }

        /// <summary>
        /// Derives MinimalVsVersion as the lowest listed version, so {12.0, 11.0} gives 11.0 and an
        /// empty array gives null. Because the list is kept, IsVsSupported then uses exact
        /// membership rather than the minimum.
        /// </summary>
        internal VsxPackage(string id, string name, bool allUsers, string keyFileName,
                            Version requiredVersion,
                            string searchTerm, string localVsixFileName,
                            Version[] supportedVsVersions) : this(id, name, allUsers, keyFileName, requiredVersion, searchTerm,
                                                                  localVsixFileName,
                                                                  supportedVsVersions.OrderBy(v => v).FirstOrDefault(),
                                                                  supportedVsVersions)
        {
        }

        private VsxPackage(string id, string name, bool allUsers, string keyFileName,
                                       Version requiredVersion, string searchTerm,
                                       string localVsixFileName, Version minimalVsVersion,
                                       Version[] supportedVsVersions)
        {
            // A package must be obtainable somehow: null or empty values for both the search term
            // and the local .vsix file name throw ArgumentException before any property is set.
            if (string.IsNullOrEmpty(searchTerm) && string.IsNullOrEmpty(localVsixFileName))
            {
                throw new ArgumentException("At least one of searchTerm or localVsixFileName arguments has to be specified.");
            }

            Id = id;
            Name = name;
            AllUsers = allUsers;
            KeyFileName = keyFileName;
            RequiredVersion = requiredVersion;
            SearchTerm = searchTerm;
            MinimalVsVersion = minimalVsVersion;
            SupportedVsVersions = supportedVsVersions;
            LocalVsixFileName = localVsixFileName;
        }

        public string KeyFileName { get; private set; }
        public Version RequiredVersion { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool AllUsers { get; private set; }
        public string SearchTerm { get; private set; }
        public Version MinimalVsVersion { get; private set; }
        /// <summary>
        /// When non-empty, this list alone decides support, and IsVsSupported ignores
        /// MinimalVsVersion.
        /// </summary>
        public Version[] SupportedVsVersions { get; private set; }
        public string LocalVsixFileName { get; private set; }

        public bool IsVsSupported(string vsVersion)
        {
            // Version.Parse throws on text that is not a version, so callers pass strings like
            // "12.0".
            return this.IsVsSupported(Version.Parse(vsVersion));
        }

        public bool IsVsSupported(Version vsVersion)
        {
            if (SupportedVsVersions.Any())
            {

                // Exact match by Version equality: 12.0 matches 12.0 but not 12.0.0 or 13.0.
                return SupportedVsVersions.Contains(vsVersion);
            }
            else
            {
                // Open-ended rule: with MinimalVsVersion 14.0, the inputs 14.0 and 15.0 pass and
                // 12.0 fails.
                return this.MinimalVsVersion <= vsVersion;
            }
        }
    }
}
