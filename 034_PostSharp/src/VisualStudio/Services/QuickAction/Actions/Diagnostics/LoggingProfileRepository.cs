/*
 * Builds the logging profiles offered for a solution or a project by reading LoggingProfile
 * elements from the stored project document, then appending built-in profiles whose names are not
 * already taken. For a project, its own profiles come first, then solution profiles with names not
 * used by the project, then the built-ins. An explicit profile named Default therefore replaces
 * the built-in one. Each call rereads the documents and returns a new list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Serialization;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Immutable]
    internal class LoggingProfileRepository : ILoggingProfileRepository
    {
        public IList<LoggingProfile> GetLogProfiles(PsSolutionInfo solution)
        {
            return AddDefaultsIfNotPresent(this.GetExplicitLogProfiles(solution).ToList());
        }

        public IList<LoggingProfile> GetLogProfiles(PsProjectInfo project)
        {
            // Materialized once because the Where predicate below scans it again for every
            // solution profile.
            var projectProfiles = this.GetExplicitLogProfiles(project).ToList();

            // Example: the project has Audit and the solution has Audit and Trace, giving the
            // project's Audit, then Trace, Default and Exceptions.
            var profiles = AddDefaultsIfNotPresent
            (
                projectProfiles
                    .Union(
                        this.GetExplicitLogProfiles(project.Solution)
                            .Where(p1 => projectProfiles.All(p2 => p2.Name != p1.Name))
                    ).ToList()
            );
            return profiles;
        }

        /// <summary>
        /// These static instances are shared by every returned list, so changing one returned
        /// built-in profile changes it for later calls.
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

        private static List<LoggingProfile> AddDefaultsIfNotPresent(List<LoggingProfile> profiles)
        {
            AddProfileIfNotPresent(profiles, defaultLoggingProfile);
            AddProfileIfNotPresent(profiles, exceptionsLoggingProfile);
            AddProfileIfNotPresent(profiles, auditLoggingProfile);
            return profiles;
        }

        private static void AddProfileIfNotPresent(List<LoggingProfile> profiles, LoggingProfile profile)
        {
            // Name matching uses the ordinal, case-sensitive string inequality, so an explicit
            // "default" does not block the built-in "Default".
            if (profiles.All(p => p.Name != profile.Name))
                profiles.Add(profile);
        }

        private IEnumerable<LoggingProfile> GetExplicitLogProfiles(PsSolutionInfo solution)
        {
            var profilesDoc = ProjectDocument.GetInstance(solution.DteSolution, false);
            // With no document, the result is empty and callers fall back to the built-ins alone.
            return profilesDoc != null ? GetExplicitLogProfiles(profilesDoc) : Enumerable.Empty<LoggingProfile>();
        }

        private IEnumerable<LoggingProfile> GetExplicitLogProfiles(PsProjectInfo project)
        {
            var profilesDoc = ProjectDocument.GetInstance(project.DteProject, false);
            return profilesDoc != null ? GetExplicitLogProfiles(profilesDoc) : Enumerable.Empty<LoggingProfile>();
        }

        private static IEnumerable<LoggingProfile> GetExplicitLogProfiles(ProjectDocument projectDoc)
        {
            // Selects elements by local name and this namespace URI, so a LoggingProfile element
            // in another namespace is ignored.
            var profilesElement = projectDoc.GetProjectElements(
                "LoggingProfile",
                "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics");

            // ToArray deserializes all elements immediately rather than on each enumeration.
            return profilesElement
                .Select(Deserialize)
                .ToArray();
        }

        private static LoggingProfile Deserialize(XmlElement loggingProfileElement)
        {
            var name = loggingProfileElement.GetAttribute("Name");
            // GetAttribute returns an empty string for a missing attribute, so an absent name also
            // gets this placeholder.
            name = string.IsNullOrEmpty(name) ? "No profile name" : name;

            var description = loggingProfileElement.GetAttribute("Description");
            description = (string.IsNullOrEmpty(description)) ? "no profile description" : description;

            return new LoggingProfile
            {
                Description = description,
                Name = name,
            };
        }
    }
}
