using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Utils;
using System;
using System.IO;

namespace PostSharp.VisualStudio.Services.Packages.FileSystem
{
    /// <summary>
    /// Represents a path in the NuGet feed repository (local directory or a server).
    /// </summary>
    [Immutable]
    public class RepositoryPath
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryPath"/> class.
        /// </summary>
        /// <param name="absolutePathToRepositoryFile">The path to NuGet feed file in local repository.</param>
        public RepositoryPath([NotNull] string absolutePathToRepositoryFile)
        {
            this.AbsolutePathToRepositoryFile = absolutePathToRepositoryFile;
        }

        /// <summary>
        /// Gets the path to NuGet feed file in local repository.
        /// </summary>
        public string AbsolutePathToRepositoryFile { get; private set; }

        /// <summary>
        /// Gets relative path of the path on NuGet repository.
        /// </summary>
        /// <param name="basePath">The base path.</param>
        /// <returns></returns>
        public string GetRelativePath(string basePath)
        {
            string path = this.AbsolutePathToRepositoryFile;

            if (Path.IsPathRooted(path))
            {
                if (Path.IsPathRooted(basePath))
                {
                    string pathRoot = Path.GetPathRoot(path);
                    string basePathRoot = Path.GetPathRoot(basePath);

                    if (!String.IsNullOrEmpty(pathRoot) && !pathRoot.Equals(basePathRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UserException($"Cannot create a relative path from {path} because it is stored on different volume than base path {basePath}.");
                    }

                    Uri basePathUri = new Uri(this.NormalizeFolderPath(basePath));
                    Uri pathUri = new Uri(path);

                    path = Uri.UnescapeDataString(basePathUri.MakeRelativeUri(pathUri).ToString().Replace("/", "\\"));

                    TraceUtility.TraceInformation("basePathUri: {0}", basePathUri);
                    TraceUtility.TraceInformation("pathUri: {0}", pathUri);
                    TraceUtility.TraceInformation("path: {0}", path);
                }
                else
                {
                    throw new UserException($"Cannot create a relative path from {path} because base path {basePath} is relative.");
                }
            }

            return path;
        }

        private string NormalizeFolderPath(string path)
        {
            path = path.Trim();
            if (!path.EndsWith("\\") &&
                !path.EndsWith("/"))
            {
                path += "\\";
            }

            return path;
        }

        /// <summary>
        /// Gets relative path of the path on NuGet repository.
        /// </summary>
        public string GetRelativePath([NotNull] Project project)
        {
            string projectFullName = project.GetFullNameSafe();
            if (String.IsNullOrEmpty(projectFullName))
            {
                string projectName = project.GetUniqueNameSafe() ?? "unknown";
                throw new UserException($"Cannot determine path to the project {projectName}. Please, try to restart VisualStudio and try again.");
            }

            string projectFolder = Path.GetDirectoryName(projectFullName);
            if (projectFolder == null)
            {
                throw new UserException($"Project path {projectFullName} is not valid.");
            }

            string relativePath = this.GetRelativePath(projectFolder);

            return relativePath;
        }

        /// <summary>
        /// Gets the relative path based on the specified base path.
        /// </summary>
        public static RepositoryPath FromRelativePath([NotEmpty] string relativePath, [NotEmpty] string absoluteBase)
        {
            if (!Path.IsPathRooted(absoluteBase))
            {
                throw new UserException($"Cannot determine absolute path from relative path ({relativePath}) when the base path is not absolute ({absoluteBase})");
            }

            if (Path.IsPathRooted(relativePath))
            {
                throw new UserException($"Cannot determine absolute path from absolute path ({relativePath}) and absolute base path ({absoluteBase})");
            }

            var absolutePath = new RepositoryPath(Path.GetFullPath(Path.Combine(absoluteBase, relativePath)));
            return absolutePath;
        }
    }
}
