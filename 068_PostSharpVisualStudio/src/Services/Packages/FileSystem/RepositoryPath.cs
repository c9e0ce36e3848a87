/*
 * Holds the absolute path of a repository file and converts it to and from paths relative to a
 * folder. GetRelativePath(Project) takes the project file's directory and passes it to
 * GetRelativePath(string), which builds the relative path from two Uri objects. FromRelativePath
 * goes the other way, joining a relative path onto an absolute base. Invalid combinations raise a
 * UserException instead of returning a value.
 */
using System;
using System.Linq;

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using PostSharp.VisualStudio.Forms;
using System.Windows.Forms;
using System.IO;
using PostSharp.Constraints;
using PostSharp.VisualStudio.Runtime;
using PostSharp.Extensibility;
using PostSharp.Patterns.Aggregation;
using PostSharp.Hosts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.Aspects.Advices;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Utils;
using PostSharp.Settings;
using PostSharp.Sdk;



namespace PostSharp.VisualStudio.Services.Packages.FileSystem
{
    [Immutable]
    public class RepositoryPath
    {
        public RepositoryPath([NotNull] string absolutePathToRepositoryFile)
        {
            AbsolutePathToRepositoryFile = absolutePathToRepositoryFile;
        }

        public string AbsolutePathToRepositoryFile { get; private set; }


        

        public string GetRelativePath(string basePath)
        {
            string path = AbsolutePathToRepositoryFile;
            
            // A stored path that is not rooted is returned unchanged, whatever basePath is.
            if (Path.IsPathRooted(path))
            {
                if (Path.IsPathRooted(basePath))
                {
                    string pathVolume = Path.GetPathRoot(path);
                    string basePathVolume = Path.GetPathRoot(basePath);
                    // Roots are compared case-insensitively, so "C:\" and "c:\" match, while "C:\"
                    // against "D:\" throws, because no relative path can cross volumes.
                    if (!String.IsNullOrEmpty(pathVolume) && !pathVolume.Equals(basePathVolume, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UserException(
                            String.Format("Cannot create a relative path from {0} because it is stored on different volume than base path {1}.", 
                                          path, basePath));
                    }

                    // The trailing separator makes Uri treat the base as a folder. For base
                    // "C:\a\b" and path "C:\a\c\x.config", the result is "..\c\x.config". Without
                    // the separator, "b" would be read as a file name and the ".." step would be
                    // lost.
                    var basePathUri = new Uri(NormalizeFolderPath(basePath));
                    var pathUri = new Uri(path);
                    // MakeRelativeUri returns forward slashes and escaped characters, such as %20
                    // for a space. This line converts the slashes to backslashes and removes the
                    // escaping.
                    path = Uri.UnescapeDataString(basePathUri.MakeRelativeUri(pathUri).ToString().Replace("/", "\\"));
                    TraceUtility.TraceInformation("basePathUri: {0}", basePathUri);
                    TraceUtility.TraceInformation("pathUri: {0}", pathUri);
                    TraceUtility.TraceInformation("path: {0}", path);
                }
                else
                {
                    throw new UserException(String.Format("Cannot create a relative path from {0} because base path {1} is relative.", path, basePath));
                }
            }

            
            return path;
        }

        /// <summary>
        /// Trims surrounding whitespace and appends a backslash unless the path already ends with a
        /// slash or backslash.
        /// </summary>
        private string NormalizeFolderPath(string path)
        {
            path = path.Trim();
            if (!(path.EndsWith("\\") || path.EndsWith("/")))
            {
                path += "\\";
            }
            return path;
        }


        public string GetRelativePath([NotNull] Project project)
        {


            string fullName = project.GetFullNameSafe();

            if (string.IsNullOrEmpty(fullName))
            {
                var name = project.GetUniqueNameSafe() ?? "unknown";
                throw new UserException(string.Format("Cannot determine path to the project {0}. Please, try to restart VisualStudio and try again.", name));
            }

            // GetDirectoryName can return null, for example for a root path, which is handled just
            // below.
            var projectDirectory = Path.GetDirectoryName(fullName);

            if (projectDirectory == null)
            {
                throw new UserException(string.Format("Project path {0} is not valid.", fullName));
            }

            var relativePath = this.GetRelativePath(projectDirectory);

            return relativePath;




        }

        public static RepositoryPath FromRelativePath([NotEmpty] string relativePath, [NotEmpty] string absoluteBase)
        {
            if (!Path.IsPathRooted(absoluteBase))
            {
                throw new UserException(String.Format("Cannot determine absolute path from relative path ({0}) when the base path is not absolute ({1})", relativePath, absoluteBase));
            }
            
            if (Path.IsPathRooted(relativePath))
            {
                throw new UserException(String.Format("Cannot determine absolute path from absolute path ({0}) and absolute base path ({1})", relativePath, absoluteBase));
            }


            // GetFullPath collapses ".." segments. For example, "C:\a\b" combined with
            // "..\c\x.config" yields "C:\a\c\x.config".
            RepositoryPath repositoryPath = new RepositoryPath(Path.GetFullPath(Path.Combine(absoluteBase, relativePath)));
            return repositoryPath;
        }
    }
}
