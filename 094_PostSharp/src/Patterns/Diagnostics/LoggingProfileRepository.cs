using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Stores logging profiles registered at run-time. Use the method <see cref="RegisterProfile"/>
    /// to register a new <see cref="LoggingProfile"/>. Profiles are identified by name and by
    /// the assembly in which the profile is valid. Use the method <see cref="GetProfile"/> to
    /// retrieve a profile.
    /// </summary>
    public sealed class LoggingProfileRepository
    {
        private readonly Dictionary<string, LoggingProfile> profiles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a <see cref="LoggingProfile"/> in the repository. If another profile
        /// is already registered with the same name and assembly, the profile replaces
        /// the existing profile.
        /// </summary>
        /// <param name="name">The name of the logging profile. This name identifies the profile in the
        /// repository together with <paramref name="assembly"/>.</param>
        /// <param name="assembly">Reference to an assembly. The profile will be
        /// returned by <see cref="GetProfile"/> only if that method is called from
        /// <paramref name="assembly"/>. This parameter also identifies the profile in
        /// the repository together with <paramref name="name"/>.</param>
        /// <param name="profile">The <see cref="LoggingProfile"/> to be associated
        /// with the pair <paramref name="name"/> and <paramref name="assembly"/>.</param>
        /// <exclude />
        /// <seealso cref="GetProfile"/>
        public void RegisterProfile(string name, Assembly assembly, LoggingProfile profile)
        {
            profile.Initialize(name);
            string fullName = GetFullName(name, assembly);
            lock (this.profiles)
            {
                this.profiles[fullName] = profile;
            }
        }

        private static string GetFullName(string name, Assembly assembly)
        {
            return string.Format(CultureInfo.InvariantCulture, "Profile={0},Assembly={1}", name ?? "default", assembly.FullName);
        }

        /// <summary>
        /// Retrieves a <see cref="LoggingProfile"/> from the repository.
        /// </summary>
        /// <param name="name">The name of the logging profile. This name identifies the profile in the
        /// repository together with <paramref name="assembly"/>.</param>
        /// <param name="assembly">Reference to an assembly. The profile will be
        /// returned only if it has been registered for the same assembly. This parameter also 
        /// identifies the profile in the repository together with <paramref name="name"/>.</param>
        /// <returns>The <see cref="LoggingProfile"/> identified by <paramref name="name"/> and
        /// <paramref name="assembly"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="assembly"/> is <c>null</c>.</exception>
        /// <exclude />
        public LoggingProfile? GetProfile(string name, Assembly assembly)
        {
            if ( name == null )
            {
                throw new ArgumentNullException( nameof( name ) );
            }

            if ( assembly == null )
            {
                throw new ArgumentNullException( nameof( assembly ) );
            }

            lock ( this.profiles )
            {
                var fullName = GetFullName( name, assembly );
                this.profiles.TryGetValue( fullName, out var profile );
                return profile;
            }
        }
    }
}
