/*
 * Builds the list of logging profiles offered for a solution or a project. Profiles declared as
 * LoggingProfile elements in the project document come first, and then any of the three built-in
 * profiles whose name is not already taken. For a project, project-level profiles override
 * solution-level profiles with the same name. Each call builds a new list, and the static default
 * instances are shared across all results.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using VSLangProj;
using PostSharp.Patterns.Diagnostics;

namespace PostSharp.VisualStudio.Services.Diagnostics
{
    [Export(typeof(ILoggingProfileRepository))]
    [Immutable]
    class LoggingProfileRepository : ILoggingProfileRepository
    {
        /// <summary>
        /// Built-in profiles are appended only when no explicit profile uses the same name, so a
        /// user-declared "Default" replaces this one.
        /// </summary>
        private static readonly LoggingProfile defaultLoggingProfile = new LoggingProfile
        {
            Name = "Default",
            Description = "Log a message when the target methods start, complete, or fail with an exception."
        };

        private static readonly LoggingProfile exceptionsLoggingProfile = new LoggingProfile
        {
            Name = "Exceptions",
            Description = "Log a message when the methods fail with an exception."
        };

        private static readonly LoggingProfile auditLoggingProfile = new LoggingProfile
        {
            Name = "Audit",
            Description = "Adds an audit record when the target methods start."
        };

        public IList<LoggingProfile> GetLogProfiles( Solution solution )
        {
            return AddDefaultsIfNotPresent( GetExplicitLogProfiles( solution ).ToList() );
        }

        public IList<LoggingProfile> GetLogProfiles( Project project )
        {
            var projectProfiles = GetExplicitLogProfiles( project ).ToList();

            // The Where drops solution profiles whose name matches a project profile, so the
            // project version wins. If the project declares Audit and the solution declares Audit
            // and Trace, the result is the project's Audit, the solution's Trace, then Default and
            // Exceptions.
            return AddDefaultsIfNotPresent( projectProfiles
                .Union( GetExplicitLogProfiles( project.DTE.Solution )
                            .Where( p1 => projectProfiles.All( p2 => p2.Name != p1.Name ) ) )
                .ToList() );
        }

        private static List<LoggingProfile> AddDefaultsIfNotPresent(List<LoggingProfile> profiles)
        {
            AddProfileIfNotPresent( profiles, defaultLoggingProfile );
            AddProfileIfNotPresent( profiles, exceptionsLoggingProfile );
            AddProfileIfNotPresent( profiles, auditLoggingProfile );
            return profiles;
        }

        private static void AddProfileIfNotPresent(List<LoggingProfile> profiles, LoggingProfile profile)
        {
            // String inequality is ordinal and case-sensitive, so "audit" does not block the
            // built-in "Audit".
            if ( profiles.All( p => p.Name != profile.Name ) )
                profiles.Add( profile );
        }

        private IEnumerable<LoggingProfile> GetExplicitLogProfiles( Solution solution )
        {
            var projectDoc = ProjectDocument.GetInstance( solution, false );

            // If no project document is returned, there are no explicit profiles and the caller
            // ends up with only the built-in ones.
            return projectDoc != null ? GetExplicitLogProfiles( projectDoc ) : Enumerable.Empty<LoggingProfile>();
        }

        private IEnumerable<LoggingProfile> GetExplicitLogProfiles( Project project )
        {
            var projectDoc = ProjectDocument.GetInstance( project, false );

            return projectDoc != null ? GetExplicitLogProfiles( projectDoc ) : Enumerable.Empty<LoggingProfile>();
        }

        private static IEnumerable<LoggingProfile> GetExplicitLogProfiles( ProjectDocument projectDoc )
        {
            return projectDoc.GetProjectElements("LoggingProfile", "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics")
                .Select( e => Deserialize( e ) )
                .ToArray();
        }

        private static LoggingProfile Deserialize( System.Xml.XmlElement loggingProfileElement )
        {
            // XmlElement.GetAttribute returns an empty string for a missing attribute, which
            // triggers the placeholder. Several unnamed elements all become "No profile name" and
            // are not de-duplicated among themselves.
            var name = loggingProfileElement.GetAttribute( "Name" );

            if ( string.IsNullOrEmpty( name ) )
                name = "No profile name";

            var description = loggingProfileElement.GetAttribute( "Description" );
            if ( string.IsNullOrEmpty( description ) )
                description = "no profile description";

            return new LoggingProfile {Description = description, Name = name};
        }
    }
}
