/*
 * Writes logging profiles that are changed or marked deleted into resource sections of a project
 * document and then the solution document. The public SaveProfiles first offers each such profile
 * to the project, where it only replaces a resource of the same name that already exists. Every
 * profile written there is removed from the shared list, so the solution pass receives only what
 * the project did not take. In the solution a resource section is created when none exists,
 * guarded by a condition. A document is saved only when at least one resource was set in it.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.Services.Serialization;
using EnvDTE;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    internal sealed partial class ConfigureLoggingProfilesTask
    {
        [Immutable]
        private sealed class LogProfileProcessor
        {
            [Reference]
            private readonly Project project;
            [Reference]
            private readonly Solution solution;

            public LogProfileProcessor( Project project, Solution solution )
            {
                this.project = project;
                this.solution = solution;
            }

            public void SaveProfiles( IEnumerable<LogProfileModel> profiles )
            {
                // The private overload removes written profiles from this list, so its contents
                // after the project pass decide what reaches the solution.
                List<LogProfileModel> profilesToUpdate =
                    profiles.Where(p => p.IsDirty || p.IsDeleted).ToList();

                // Save the profiles in the project
                if ( this.project != null )
                {
                    // A null result skips the project pass, leaving every selected profile for the
                    // solution.
                    ProjectDocument? projectDocument = ProjectDocument.GetInstance(this.project, false);
                    if ( projectDocument != null )
                    {
                        // With both flags false, no section is created and a profile is written
                        // only if a resource with its name is already there.
                        SaveProfiles(projectDocument, profilesToUpdate, false, false);
                    }
                }

                // Save in the solution
                if ( profilesToUpdate.Count > 0 )
                {
                    // Example: three dirty profiles, one already named in the project; the project
                    // pass removes it, so two are written to the solution.
                    SaveProfiles(ProjectDocument.GetInstance(this.solution, true), profilesToUpdate, true, true);
                }
            }

            private static void SaveProfiles( ProjectDocument projectDocument, List<LogProfileModel> profiles,
                bool createIfDoesNotExist, bool addCondition )
            {
                bool saveRequired = false;

                const string xmlNamespaceName = "LoggingProfiles";
                const string assemblyName = "PostSharp.Patterns.Diagnostics";
                var resourceSections = projectDocument.GetResourceSections<LoggingProfile>(
                    xmlNamespaceName,
                    "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:" + assemblyName );

                // A new section is made only when none were found, so existing sections are reused
                // rather than duplicated.
                if ( createIfDoesNotExist && resourceSections.Count == 0 )
                {
                    // Must create a resource section in the document.

                    var logProfiles = projectDocument.CreateResourceSection<LoggingProfile>(
                        xmlNamespaceName,
                        "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:" + assemblyName );

                    if ( addCondition )
                    {
                        logProfiles.Condition = "{$LoggingEnabled}";
                    }

                    resourceSections.Add( logProfiles );
                }

                foreach ( var xmlNamespace in resourceSections )
                {
                    for ( var i = 0; i < profiles.Count; i++ )
                    {
                        LogProfileModel profile = profiles[i];
                        ProjectResource<LoggingProfile> configuration = profile.GetLogProfile();

                        // Only the project pass skips unknown names; the solution pass writes
                        // every remaining profile.
                        if ( !createIfDoesNotExist && xmlNamespace.GetResource(configuration.Name) == null )
                        {
                            continue;
                        }

                        xmlNamespace.SetResource( configuration );
                        // Removal shifts the next profile into slot i, and the decrement keeps it
                        // from being skipped; it also means each profile is written to only the
                        // first section that takes it.
                        profiles.RemoveAt( i-- );
                        saveRequired = true;
                    }
                }

                if ( saveRequired )
                {
                    projectDocument.Save();
                }
            }
        }
    }
}
