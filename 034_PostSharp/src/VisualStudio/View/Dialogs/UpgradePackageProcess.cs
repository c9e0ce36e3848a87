/*
 * Builds a wizard step telling the user which projects reference a PostSharp library older than a
 * required version. Create scans the given projects and keeps only those that have the PostSharp
 * package installed and reference a version below the required one. It returns null when no
 * project qualifies. GetPartsAsync then turns the collected map into a single warning message
 * page.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    internal class UpgradePackageProcess : IWizardProcess
    {
        /// <summary>
        /// Maps each project that needs the upgrade to the library version it currently references;
        /// filled only by Create.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<EnvDTE.Project, Version> projectsWithCurrentVersion;

        [Reference]
        private readonly Version requiredVersion;

        protected UpgradePackageProcess(AdvisableDictionary<EnvDTE.Project, Version> projectsWithCurrentVersion, Version requiredVersion)
        {
            this.projectsWithCurrentVersion = projectsWithCurrentVersion;
            this.requiredVersion = requiredVersion;
        }

        public static UpgradePackageProcess Create([NotNull] IList<PsProjectInfo> projects, [NotNull] Version requiredVersion, INuGetService nuGetService)
        {
            var projectsWithCurrentVersion = new AdvisableDictionary<EnvDTE.Project, Version>(projects.Count);
            foreach (var psProject in projects)
            {
                var project = psProject.DteProject;
                // Projects without the package installed are skipped entirely.
                if (nuGetService.IsPackageInstalled(psProject, DependencySpec.NewPostSharpPackage))
                {
                    var currentlyUsedVersion = project.GetPostSharpLibraryReference();

                    // A project is added only when both versions are known and the current one is
                    // strictly lower; Version compares numerically, so a reference to 6.5 against
                    // a required 6.10 is added, while a reference to 6.10 itself is not.
                    if (requiredVersion != null && currentlyUsedVersion != null && currentlyUsedVersion < requiredVersion)
                        projectsWithCurrentVersion.Add(project, currentlyUsedVersion);
                }
            }

            // A null result signals that no upgrade step is needed, so callers must check for it.
            return projectsWithCurrentVersion.Count > 0 ? new UpgradePackageProcess(projectsWithCurrentVersion, requiredVersion) : null;
        }

        public Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
        {
            // Usage is reported on every call, not once per instance.
            MetricsUtilities.ReportFeatureUsage(nameof(UpgradePackageProcess));

            var text = new StringBuilder();
            text.AppendFormat("This operation will update your project(s) to the latest version of PostSharp packages (version {0} or later is required). The following projects(s) will be updated: ", this.requiredVersion);

            text.AppendLine();
            // Emits one line per project with its name and current version.
            foreach (var project in this.projectsWithCurrentVersion)
            {
                text.AppendFormat("{0} (currently referencing PostSharp {1}).", project.Key.Name, project.Value);
                text.AppendLine();
            }

            MessagePage page = new MessagePage(controller, text.ToString(), SystemIcons.Warning)
            {
                Label = "Update PostSharp packages",
                Caption = "This operation requires an update to PostSharp packages.",
            };

            // The page is built synchronously, so the returned task is already complete.
            return Task.FromResult(new IWizardPart[] { page });
        }
    }
}
