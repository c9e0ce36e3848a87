/*
 * Identifies a package by name and NuGet version, read from and printed as "name/version" text,
 * with value equality so it can key dictionaries and sets.
 */
using NuGet.Versioning;
using System;
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore
{
    struct NameVersionPair : IEquatable<NameVersionPair>
    {
        public string Name { get; }

        public NuGetVersion Version { get; }

        public NameVersionPair(string name, NuGetVersion version)
        {
            this.Name = name;
            this.Version = version;
        }

        public static NameVersionPair Parse(string nameVersionString)
        {
            var components = nameVersionString.Split('/');
            // Requires exactly one '/': "Foo" and "a/b/c" both throw ArgumentException, and
            // NuGetVersion.Parse throws on an invalid version part.
            if (components.Length != 2)
            {
                throw new ArgumentException("Invalid name version pair.", nameof(nameVersionString));
            }

            // The name is trimmed of spaces only; the version is trimmed of all whitespace.
            return new NameVersionPair(components[0].Trim(' '), NuGetVersion.Parse(components[1].Trim()));
        }

        public bool Equals(NameVersionPair other)
        {
            // "Foo/1.0.0" and "foo/1.0.0" are equal, and GetHashCode uses the same
            // case-insensitive comparer so hashing stays consistent with equality.
            return StringComparer.OrdinalIgnoreCase.Equals(this.Name, other.Name) &&
                EqualityComparer<NuGetVersion>.Default.Equals(this.Version, other.Version);
        }

        public override bool Equals(object obj)
        {
            return obj is NameVersionPair && Equals((NameVersionPair)obj);
        }

        public override int GetHashCode()
        {
            var hashCode = 2112831277;
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetVersion>.Default.GetHashCode(Version);
            return hashCode;
        }

        /// <summary>
        /// The version is normalized, so parsing "Foo/1.0" prints "Foo/1.0.0".
        /// </summary>
        public override string ToString() => this.Name + "/" + this.Version.ToNormalizedString();
    }
}
