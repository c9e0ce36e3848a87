/*
 * Holds a Visual Studio project in a model that PostSharp aspects make change-notifying and
 * thread-affine.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Packages.NuGet;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class MissingPackageModel
    {
        /// <summary>
        /// Marks Project as a plain reference rather than an owned child.
        /// </summary>
        [Reference]
        public Project Project { get; set; }
    }
}
