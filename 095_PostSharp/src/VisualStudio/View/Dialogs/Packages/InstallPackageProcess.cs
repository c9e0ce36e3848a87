/*
 * A wizard process that shows no wizard pages and only supplies progress tasks for installing
 * packages. Each GetTasks call invokes the request provider afresh and turns each request into a
 * task through the package service. An empty request sequence gives an empty task list.
 */
using PostSharp.Patterns.Xaml;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml.Configuration;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    [Immutable]
    public class InstallPackageProcess : IWizardProcess, IProgressTaskProvider
    {
        private readonly Func<IEnumerable<InstallPackageRequest>> installationRequestsProvider;

        [Reference]
        private readonly IPackageService packageService;

        public InstallPackageProcess([Required] Func<IEnumerable<InstallPackageRequest>> installationRequestsProvider, [Required] IPackageService packageService)
        {
            this.installationRequestsProvider = installationRequestsProvider;
            this.packageService = packageService;
        }
        
        public IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            var tasks = new List<IProgressTask>();


            // The wrapping List enumerates the Select right away, so every task is created during
            // this call, in the order the provider yields requests.
            tasks.AddRange(new List<IProgressTask>(installationRequestsProvider().Select(request => CreateTask(request.TargetProject, request.Package))));
       
            return tasks;
        }
        
        public IWizardPart[] GetParts(IWizardController controller)
        {
            // The process has no wizard pages.
            return new IWizardPart[0];
        }
        private IProgressTask CreateTask(EnvDTE.Project targetProject, DependencySpec package)
        {
            return this.packageService.CreateInstallPackageTask(targetProject, package);
        }
    }
}
