/*
 * Value-type key for a library written as "name/version", used for the deps model's dictionaries
 * and dependency sets. The name compares and hashes case-insensitively and the version uses
 * NuGetVersion equality, keeping Equals and GetHashCode consistent.
 */
using System;
using System.Collections.Generic;
using NuGet.Versioning;

namespace PostSharp.MSBuild.NetCore
{
    internal struct NameVersionPair : IEquatable<NameVersionPair>
    {
        public string Name { get; }
        public NuGetVersion Version { get; }

        public NameVersionPair(string name, NuGetVersion version)
        {
            this.Name = name;
            this.Version = version;
        }

        /// <summary>
        /// "Newtonsoft.Json/11.0.2" gives name "Newtonsoft.Json" and version 11.0.2. Input without
        /// exactly one slash throws ArgumentException, and an invalid version throws from
        /// NuGetVersion.Parse. Only spaces are trimmed from the name, while all whitespace is
        /// trimmed from the version.
        /// </summary>
        public static NameVersionPair Parse(string nameVersionString)
        {
            var split = nameVersionString.Split('/');
            if (split.Length != 2)
            {
                throw new ArgumentException("Invalid name version pair.", nameof(nameVersionString));
            }
            return new NameVersionPair(split[0].Trim(' '), NuGetVersion.Parse(split[1].Trim()));
        }

        public bool Equals(NameVersionPair other)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(Name, other.Name)
                &&
                   EqualityComparer<NuGetVersion>.Default.Equals(Version, other.Version);
        }

        public override bool Equals(object obj)
        {
            if (obj is NameVersionPair)
            {
                var other = (NameVersionPair)obj;
                return Equals(other);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            var hashCode = 2112831277;
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetVersion>.Default.GetHashCode(Version);
            return hashCode;
        }

        public override string ToString()
        {
            // Normalizes the version, so a key parsed from "Lib/1.0" prints as "Lib/1.0.0".
            return Name + "/" + Version.ToNormalizedString();
        }
    }
}
