/*
 * Works out when it is built which of the given projects need a PostSharp package upgrade, and
 * supplies a wizard with one warning page about them. The constructor asks the NuGet service about
 * each project, reads the library version the project references, and records only projects below
 * the required version. IsRequired follows from that record. GetParts then reports feature usage
 * and builds a message listing each recorded project with its current version, or returns no parts
 * at all.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Base;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Utils;
using System.Drawing;
using System.Text;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine, Aggregatable]
    internal class UpgradePackageProcess : IWizardProcess
    {

        /// <summary>
        /// Maps each project needing an upgrade to the version it references now; filled only by
        /// the constructor.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<Project, Version> projectsWithCurrentVersion;
        [Reference]
        private readonly Version requiredVersion;

        public UpgradePackageProcess([Required] IList<Project> projects, [Required] Version requiredVersion, [Required] INuGetService nugetService)
        {
            this.projectsWithCurrentVersion = new AdvisableDictionary<Project, Version>( projects.Count );
            this.requiredVersion = requiredVersion;

            foreach (var project in projects)
            {
                
                // A project is considered only when the NuGet service is available and the package
                // is installed, so an unavailable service leaves the dictionary empty and
                // IsRequired false.
                if ( nugetService.IsServiceAvailable && nugetService.IsPackageInstalled( project, DependencySpec.NewPostSharpPackage ) )
                {
                    var currentVersion = project.GetPostSharpLibraryReference();
                    // A project whose referenced version cannot be read (null) is skipped; for
                    // example 4.3 against a required 5.0 is recorded, while 5.0 against 5.0 is
                    // not.
                    if ( requiredVersion != null && currentVersion != null && currentVersion < requiredVersion )
                    {
                        projectsWithCurrentVersion.Add( project, currentVersion );
                    }
                }
            }

            // Set once here and never recomputed, so later changes to the projects are not
            // reflected.
            this.IsRequired = this.projectsWithCurrentVersion.Count > 0;
        }

        public Boolean IsRequired { get; private set; }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            if (this.IsRequired)
            {
                MetricsUtilities.ReportFeatureUsage(nameof(UpgradePackageProcess));

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat( "This operation will update your project(s) to the latest version of PostSharp packages (version {0} or later is required). The following projects(s) will be updated: ", this.requiredVersion );
                sb.AppendLine();

                foreach (var pair in this.projectsWithCurrentVersion)
                {
                    // Produces one line per project, such as "App (currently referencing PostSharp
                    // 4.3).".
                    sb.AppendFormat( "{0} (currently referencing PostSharp {1}).", pair.Key.Name, pair.Value );
                    sb.AppendLine();
                } 

                var messagePage = new MessagePage( controller, sb.ToString(), SystemIcons.Warning, false, true, true )
                {
                    Label = "Update PostSharp packages",
                    Caption = "This operation requires an update to PostSharp packages.",
                };

                return new IWizardPart[] { messagePage };
            }
            else
            {
                // An empty array means the wizard shows no page for this process.
                return new IWizardPart[0];
            }
        }
    }
}
