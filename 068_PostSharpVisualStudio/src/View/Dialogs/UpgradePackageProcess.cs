/*
 * Works out, when the object is built, which of the given projects need an upgrade. A project
 * qualifies when it has the NuGet PostSharp package installed and its library reference is older
 * than the required version. Each such project is stored with its current version, and IsRequired
 * is set once from whether any were found. GetParts then returns either no wizard parts, or
 * reports usage and returns a single warning page listing each outdated project. The dictionary
 * must be filled before GetParts reads it.
 */
using System;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using PostSharp.Settings.Wizard;
using EnvDTE;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Settings.Ceip;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    internal partial class UpgradePackageProcess : IWizardProcess
    {
        // Comments
        //   . the projectsWithCurrentVersion property matches IReadOnlyDictionary<EnvDTE.Project, Version> where
        //     projects are Projects referencing an older version of PostSharp than the one identified by the
        //     requiredVersion field.
        [Child( ItemsRelationship = RelationshipKind.Composite )]
        private AdvisableDictionary<EnvDTE.Project, Version> projectsWithCurrentVersion { get; set; }

        /// <summary>
        /// The minimum version: projects strictly below it are recorded, and it appears in the
        /// message text.
        /// </summary>
        [Reference]
        private readonly Version requiredVersion;

        /// <summary>
        /// True only when the constructor recorded at least one project; the private setter fixes
        /// it after construction.
        /// </summary>
        public bool IsRequired
        {
            get;
            private set;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            // With nothing to upgrade, an empty array is returned and no usage is reported, so
            // this process adds no page.
            if ( !this.IsRequired )
            {
                return new IWizardPart[0];
            }

            MetricsUtilities.ReportFeatureUsage( "UpgradePackageProcess" );

            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendFormat(
                "This operation will update your project(s) to the latest version of PostSharp packages (version {0} or later is required)" +
                ". The following projects(s) will be updated: ",
                this.requiredVersion );

            messageBuilder.AppendLine();

            // Each recorded project adds one line. For example, a project at 4.3 gives "Name
            // (currently referencing PostSharp 4.3).", in the dictionary's enumeration order.
            foreach ( var projectWithCurrentVersion in this.projectsWithCurrentVersion )
            {
                messageBuilder.AppendFormat( "{0} (currently referencing PostSharp {1}).", projectWithCurrentVersion.Key.Name, projectWithCurrentVersion.Value );
                messageBuilder.AppendLine();
            }

            MessagePage messagePage = new MessagePage(
                controller,
                messageBuilder.ToString(),
                SystemIcons.Warning,
                false, // The user cannot go back since there's nothing before!
                true, // We always want forward options!
                true )
            {
                Label = "Update PostSharp packages",
                Caption = "This operation requires an update to PostSharp packages."
            };

            return new IWizardPart[] { messagePage };
        }

        public UpgradePackageProcess( [NotNull] IList<Project> projects, [NotNull] Version requiredVersion, [NotNull] INuGetService nugetService )
        {
            // The project count is the upper bound on entries, so it serves as the initial
            // capacity.
            this.projectsWithCurrentVersion = new AdvisableDictionary<Project, Version>( projects.Count );
            this.requiredVersion = requiredVersion;

            foreach ( var project in projects )
            {
                // A project is skipped when the NuGet service is unavailable or the package is not
                // installed, so it never appears in the message.
                if ( nugetService.IsServiceAvailable && nugetService.IsPackageInstalled( project, DependencySpec.NewPostSharpPackage ) )
                {
                    Version currentVersion = project.GetPostSharpLibraryReference();

                    // A project with no version found is skipped. Because the comparison is
                    // strict, a project at exactly 5.0 when 5.0 is required is not added.
                    if ( requiredVersion != null && currentVersion != null && currentVersion < requiredVersion )
                    {
                        this.projectsWithCurrentVersion.Add( project, currentVersion );
                    }
                }
            }

            // Derived only from the entries added above, so an empty or fully current project list
            // yields false.
            this.IsRequired = this.projectsWithCurrentVersion.Count > 0;
        }
    }
}
