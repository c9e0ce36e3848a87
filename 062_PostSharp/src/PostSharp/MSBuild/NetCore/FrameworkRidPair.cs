/*
 * Value-type key pairing a NuGet framework with an optional runtime identifier, parsed from
 * "framework/rid" text. Equality and hashing both treat the identifier case-insensitively and
 * compare frameworks with their own equality, so the pair is consistent as a dictionary or set
 * key.
 */
using System;
using System.Collections.Generic;
using NuGet.Frameworks;

namespace PostSharp.MSBuild.NetCore
{
    internal struct FrameworkRidPair : IEquatable<FrameworkRidPair>
    {
        public NuGetFramework Framework { get; }

        /// <summary>
        /// The runtime identifier. May be null.
        /// </summary>
        public string Rid { get; }

        public FrameworkRidPair(NuGetFramework framework, string rid)
        {
            this.Framework = framework;
            this.Rid = rid;
        }

        /// <summary>
        /// "netcoreapp2.0/win-x64" gives that framework and rid "win-x64"; "netcoreapp2.0" gives a
        /// null rid. Segments after the second are ignored, and only the rid is trimmed.
        /// </summary>
        public static FrameworkRidPair Parse(string frameworkRidString)
        {
            var split = frameworkRidString.Split('/');
            var framework = NuGetFramework.Parse(split[0]);
            string rid = split.Length > 1 ? split[1] : null;
            return new FrameworkRidPair(framework, rid?.Trim());
        }

        public bool Equals(FrameworkRidPair other)
        {
            return EqualityComparer<NuGetFramework>.Default.Equals(Framework, other.Framework)
                &&
                   StringComparer.OrdinalIgnoreCase.Equals(Rid, other.Rid);
        }

        public override bool Equals(object obj)
        {
            if (obj is FrameworkRidPair)
            {
                var other = (FrameworkRidPair)obj;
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
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetFramework>.Default.GetHashCode(Framework);
            // A null rid adds nothing to the hash; since two null rids compare equal, this stays
            // consistent with Equals.
            if (Rid != null)
            {
                hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(Rid);
            }
            return hashCode;
        }

        public override string ToString()
        {
            // Prints the full framework name, so the text differs from the short form Parse
            // usually receives, e.g. ".NETCoreApp,Version=v2.0/win-x64".
            return Framework.DotNetFrameworkName + (Rid == null ? "" : "/" + Rid);
        }
    }
}
