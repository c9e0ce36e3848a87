/*
 * Holds the options for installing a package: the installation method, a repository root path,
 * whether to store that path relatively, and a deletion flag. The explicit interface members give
 * the type and assembly names it is serialized under. The class is marked with the
 * ReaderWriterSynchronized threading aspect.
 */
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Serialization;


#pragma warning disable 1591

namespace PostSharp.VisualStudio.Services.Packages
{
    [ReaderWriterSynchronized]
    public class InstallPackageOptions : ISerializableProjectElement
    {
        public const string XmlNamespace = "clr-namespace:PostSharp.VisualStudio.Services.Packages;assembly:PostSharp.VisualStudio";
        private PackageInstallationMethods method;
        private string repositoryRootPath;
        private bool storeRelativePath;
        private bool isDeleted;

        /// <summary>
        /// New instances start with NuGet as the method and with relative paths turned on, so an
        /// unset instance still uses NuGet.
        /// </summary>
        public InstallPackageOptions()
        {
            this.Method = PackageInstallationMethods.NuGet;
            this.StoreRelativePath = true;
        }

        public PackageInstallationMethods Method
        {
            get { return this.method; }
            set { this.method = value; }
        }

        public string RepositoryRootPath
        {
            get { return this.repositoryRootPath; }
            set { this.repositoryRootPath = value; }
        }

        /// <summary>
        /// The declared default of true matches the value the constructor sets.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool StoreRelativePath
        {
            get { return this.storeRelativePath; }
            set { this.storeRelativePath = value; }
        }


        /// <summary>
        /// Serialization uses this name instead of the CLR class name; it is singular
        /// "InstallPackageOption", not "InstallPackageOptions".
        /// </summary>
        string ISerializableProjectElement.MappedTypeName
        {
            get { return "PostSharp.VisualStudio.Services.Packages.InstallPackageOption"; }
        }

        string ISerializableProjectElement.MappedAssemblyName
        {
            get { return "PostSharp.VisualStudio"; }
        }


        public bool IsDeleted
        {
            get { return this.isDeleted;  }
            set { this.isDeleted = value;  }
        }
    }
}
