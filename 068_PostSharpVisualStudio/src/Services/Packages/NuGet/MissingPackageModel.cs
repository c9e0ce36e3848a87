using EnvDTE;
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Utils;

// ReSharper disable CheckNamespace

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    /// <summary>
    /// Represents a model of a "missing package" (i.e. a NuGet package which is needed
    /// by the current version of PostSharp or SDK and cannot be found in the NuGet cache).
    /// </summary>
    [NotifyPropertyChanged, ThreadAffine]
    public class MissingPackageModel
    {
        private Project _project;

        /// <summary>
        /// Target Project set on this model (null if not set).
        /// </summary>
        public Project Project
        {
            get { return _project; }
            set { _project = value; }
        }
    }
}
