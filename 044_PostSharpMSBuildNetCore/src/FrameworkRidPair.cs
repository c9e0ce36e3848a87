/*
 * Pairs a NuGet framework with an optional runtime identifier, read from and printed as
 * "framework/rid" text, with value equality so it can serve as a dictionary or set key.
 */
using NuGet.Frameworks;
using System;
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore
{
    struct FrameworkRidPair : IEquatable<FrameworkRidPair>
    {
        public NuGetFramework Framework { get; }

        public string Rid { get; }

        public FrameworkRidPair(NuGetFramework framework, string rid)
        {
            this.Framework = framework;
            this.Rid = rid;
        }

        public static FrameworkRidPair Parse(string frameworkRidString)
        {
            var components = frameworkRidString.Split('/');
            var framework = NuGetFramework.Parse(components[0]);
            // Only the first two '/'-separated parts are used. "netcoreapp2.0/win-x64" yields rid
            // "win-x64", while "netcoreapp2.0" alone yields a null rid. Only the rid is trimmed.
            var rid = components.Length > 1 ? components[1] : null;

            return new FrameworkRidPair(framework, rid?.Trim());
        }

        public bool Equals(FrameworkRidPair other)
        {
            return EqualityComparer<NuGetFramework>.Default.Equals(this.Framework, other.Framework) &&
                   StringComparer.OrdinalIgnoreCase.Equals(this.Rid, other.Rid);
        }

        public override bool Equals(object obj)
        {
            return obj is FrameworkRidPair && Equals((FrameworkRidPair)obj);
        }

        public override int GetHashCode()
        {
            var hashCode = 2112831277;
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetFramework>.Default.GetHashCode(Framework);
            // A null rid adds no term, which stays consistent with Equals, where two null rids are
            // equal; rid hashing is case-insensitive, matching the comparison.
            if (Rid != null)
            {
                hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(Rid);
            }

            return hashCode;
        }

        public override string ToString()
        {
            // Prints the long framework name, so the text can differ from what Parse received.
            return this.Framework.DotNetFrameworkName + (this.Rid == null ? "" : ("/" + this.Rid));
        }
    }
}
