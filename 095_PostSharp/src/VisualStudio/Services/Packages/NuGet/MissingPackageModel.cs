/*
 * Pairs one project with one dependency package, copying their names for display and adding a
 * settable IsChecked flag; the attributes request change notification and thread affinity.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class MissingPackageModel
    {
        public MissingPackageModel()
        {
        }

        public MissingPackageModel(Project project, DependencySpec package)
        {
            this.Package = package;
            Project = project;
            // Names are copied once here, so later changes to the project or package name don't
            // reach these properties.
            ProjectName = project.Name;
            PackageName = package.Name;
        }

        [Reference]
        public Project Project { get; private set; }

        [Reference]
        public DependencySpec Package { get; private set; }

        public bool IsChecked { get; set; }
        public string ProjectName { get; set; }
        public string PackageName { get; set; }
    }
}
