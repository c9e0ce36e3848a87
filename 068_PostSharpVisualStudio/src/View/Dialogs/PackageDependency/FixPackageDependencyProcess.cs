/*
 * Runs a two-step wizard that resolves missing NuGet package dependencies: a selection page bound
 * to MissingPackages, then a progress page that runs the tasks this class supplies as its own
 * IProgressTaskProvider. Task generation groups the missing packages by project, yields an install
 * task for each checked package, and collects the unchecked names. It then appends per-project
 * tasks that record those names as ignored. The verification flag reads and writes the NuGet
 * options held by the options service.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Packages.NuGet;

#endregion

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [ThreadAffine]
    public class FixPackageDependencyProcess : IWizardProcess, IProgressTaskProvider
    {
        [Reference]
        private readonly INuGetService nuGetService;
        [Reference]
        private readonly IOptionsService optionsService;

        [Child]
        public AdvisableCollection<MissingPackageModel> MissingPackages { get; set; }

        public bool DepencencyVerificationDisabled
        {
            get { return optionsService.NuGetOptions.DependencyVerificationDisabled; }
            // Each assignment gets an editable options object, sets the flag and calls Save, so
            // this setting has no separate commit step tied to finishing the wizard.
            set
            {
                INuGetOptions nuGetOptions = optionsService.NuGetOptions.GetEditable();
                nuGetOptions.DependencyVerificationDisabled = value;
                nuGetOptions.Save();
            }
        }


        public IWizardPart[] GetParts(IWizardController controller)
        {
            // The selection page comes first so the user sets IsChecked on each row before the
            // progress part enumerates the tasks.
            return new[]
            {
                new FixPackageDependencyPage(controller, this),
                new ProgressProcess(this, true, true).ToWizardPart(controller)
            };
        }

        /// <summary>
        /// As an iterator, this builds tasks lazily while the progress part enumerates them, so
        /// IsChecked is read at that moment and not when the wizard opens.
        /// </summary>
        IEnumerable<IProgressTask> IProgressTaskProvider.GetTasks(bool acceptCache)
        {
            foreach (var project in MissingPackages.GroupBy(model => model.Project))
            {
                // A fresh set for each project keeps packages declined in one project from being
                // marked ignored in another.
                HashSet<string> newlyIgnoredPackages = new HashSet<string>();
                foreach (var missingPackage in project)
                {
                    if (missingPackage.IsChecked)
                    {
                        yield return
                            nuGetService.CreateInstallPackageTask(missingPackage.Project,
                                missingPackage.Package);
                    }
                    else
                    {
                        newlyIgnoredPackages.Add(missingPackage.PackageName);
                    }
                }
                // Ignore-recording tasks for a project follow that project's install tasks, and
                // the processor may return none when nothing needs changing.
                foreach (var progressTask in PackageDependencyIgnoreProcessor.GetProjectModificationTask(project.Key, newlyIgnoredPackages))
                {
                    yield return progressTask;
                }
            }
        }

        public FixPackageDependencyProcess()
        {
            // Design mode fills in sample rows so the page has content in the designer; at run
            // time the collection starts empty and is filled elsewhere.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                this.MissingPackages = new AdvisableCollection<MissingPackageModel>(new[]
                {
                    new MissingPackageModel {ProjectName = "PostSharp", PackageName = "PostSharp", IsChecked = true},
                    new MissingPackageModel
                    {
                        ProjectName = "PostSharp.Patterns.Threading",
                        PackageName = "PostSharp.Patterns.Threading",
                        IsChecked = true
                    },
                    new MissingPackageModel
                    {
                        ProjectName = "PostSharp.Patterns.Diagnostics",
                        PackageName = "PostSharp.Patterns.Diagnostics"
                    }
                });
            }
            else
            {
                this.MissingPackages = new AdvisableCollection<MissingPackageModel>();
            }
        }
    }
}
