/*
 * Represents a target framework moniker such as ".NETFramework,Version=v4.5,Profile=Client",
 * either by parsing that comma-separated text or by building it from an identifier, a version and
 * a profile. Both constructors end by calling InitializeProfile, which turns a trailing '*' on the
 * profile into a prefix-match flag and strips the '*'. Equality and hashing use only the moniker
 * text, while IsCompatibleWith compares the parsed parts. The static instances cover common
 * platforms.
 */
using System;
using System.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TargetFramework
{
    [Immutable]
    public sealed partial class FrameworkMoniker : IEquatable<FrameworkMoniker>, IImmutable
    {
        /// <summary>
        /// Set when the profile was given with a trailing '*'. IsCompatibleWith then treats the
        /// stored, trimmed profile as a prefix instead of an exact value.
        /// </summary>
        private bool profileCheckStartsWith;
        
        /// <summary>
        /// A "*" profile trims to an empty prefix, so these match any profile of the same
        /// identifier at or above their version.
        /// </summary>
        public static readonly FrameworkMoniker MonoAndroid = new FrameworkMoniker("MonoAndroid", new Version(1, 0), "*");
        public static readonly FrameworkMoniker MonoTouch = new FrameworkMoniker("MonoTouch", new Version(1, 0), "*");
        public static readonly FrameworkMoniker XamariniOS = new FrameworkMoniker("Xamarin.iOS", new Version(1, 0), "*");

        public static readonly FrameworkMoniker NetFramework35 = new FrameworkMoniker(".NETFramework", new Version(3, 5), "*");
        public static readonly FrameworkMoniker NetFramework40 = new FrameworkMoniker(".NETFramework", new Version(4, 0), "*");
        public static readonly FrameworkMoniker NetFramework45 = new FrameworkMoniker(".NETFramework", new Version(4, 5), "*");
        public static readonly FrameworkMoniker NetFramework46 = new FrameworkMoniker(".NETFramework", new Version(4, 6), "*");

        /// <summary>
        /// An empty profile without '*' matches only targets whose profile is also empty.
        /// </summary>
        public static readonly FrameworkMoniker Silverlight50 = new FrameworkMoniker("Silverlight", new Version(5, 0), "");        
        public static readonly FrameworkMoniker Windows8 = new FrameworkMoniker(".NETCore", new Version(4, 5), "*");
        public static readonly FrameworkMoniker WindowsPhoneSilverlight8 = new FrameworkMoniker("WindowsPhone", new Version(8, 0), "*");
        public static readonly FrameworkMoniker WindowsPhoneApp81 = new FrameworkMoniker("WindowsPhoneApp", new Version(8, 1), "*");

        /// <summary>
        /// With no profile, Profile is stored as empty, an exact match is required, and the moniker
        /// has no Profile segment.
        /// </summary>
        public static readonly FrameworkMoniker NetCoreApp10 = new FrameworkMoniker(".NETCoreApp", new Version(1, 0));
        public static readonly FrameworkMoniker NetStandard13 = new FrameworkMoniker(".NETStandard", new Version(1, 3));

        private void InitializeProfile()
        {
            if (this.Profile != null && this.Profile.EndsWith("*"))
            {
                this.profileCheckStartsWith = true;
                // TrimEnd removes every trailing '*', so "Client*" becomes the prefix "Client".
                // Moniker was set before this call and still contains the '*'.
                this.Profile = this.Profile.TrimEnd(new[] {'*'});
            }
        }

        public string Moniker { get; private set; }

        public string Identifier { get; private set; }

        [Reference]
        public Version Version { get; private set; }

        public string Profile { get; private set; }

        public bool Equals(FrameworkMoniker other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // The comparison is ordinal and case-sensitive on the full text, so two monikers that
            // differ only in case are unequal, although IsCompatibleWith ignores case.
            return string.Equals(this.Moniker, other.Moniker);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != this.GetType())
                return false;

            return Equals((FrameworkMoniker) obj);
        }

        public override int GetHashCode()
        {
            return this.Moniker.GetHashCode();
        }

        public static bool operator ==(FrameworkMoniker left, FrameworkMoniker right)
        {
            // Object.Equals handles null on either side before it calls the virtual Equals.
            return Object.Equals(left, right);
        }

        public static bool operator !=(FrameworkMoniker left, FrameworkMoniker right)
        {
            return !Object.Equals(left, right);
        }

        public override string ToString()
        {
            return this.Moniker;
        }

        public FrameworkMoniker(string moniker)
        {
            this.Moniker = moniker;
            // The text must look like Identifier,Version=vX.Y[,Profile=Name]. A missing Version
            // segment, a missing '=', or an empty version value throws IndexOutOfRangeException.
            var parts = moniker.Split(',');

            this.Identifier = parts[0];
            var versionString = parts[1].Split('=')[1];
            if (versionString[0] == 'v')
            {
                versionString = versionString.Substring(1);
            }

            // new Version throws for text it cannot parse, including a single component such as
            // "4".
            this.Version = new Version(versionString);
            // Only the value after the first '=' in the third segment is kept, and any later
            // segments are ignored.
            this.Profile = parts.Length > 2 ? parts[2].Split('=')[1] : "";

            this.InitializeProfile();
        }

        public FrameworkMoniker(string identifier, Version version, string profile = null)
        {
            this.Identifier = identifier;
            this.Version = version;
            this.Profile = profile ?? "";

            var builder = new StringBuilder(32);
            builder.Append(identifier);
            builder.Append(",Version=v");
            // Version.ToString prints only the components that were set, so Version(4, 5) gives
            // ",Version=v4.5".
            builder.Append(version);

            // This checks the raw argument, so a "*" profile appears in Moniker as ",Profile=*"
            // even after InitializeProfile strips it from Profile.
            if (!string.IsNullOrEmpty(profile))
            {
                builder.Append(",Profile=");
                builder.Append(profile);
            }

            this.Moniker = builder.ToString();

            this.InitializeProfile();
        }

        public bool IsCompatibleWith(FrameworkMoniker targetPlatform)
        {
            if (!string.Equals(this.Identifier, targetPlatform.Identifier, StringComparison.OrdinalIgnoreCase))
                return false;

            // This version must be no higher than the target's: a 4.0 moniker is compatible with a
            // 4.5 target, but not the reverse.
            if (this.Version > targetPlatform.Version)
                return false;

            if (this.profileCheckStartsWith)
            {
                // For example, NetFramework40 has the prefix "", which every profile starts with,
                // so it matches ".NETFramework,Version=v4.5,Profile=Client".
                if (!targetPlatform.Profile.StartsWith(this.Profile, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            else
            {
                if (!string.Equals(this.Profile, targetPlatform.Profile, StringComparison.OrdinalIgnoreCase))
                    return false;
            }


            if (this.Profile.EndsWith("*") && !string.Equals(this.Profile, targetPlatform.Profile, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
    }
}
