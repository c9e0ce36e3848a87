/*
 * Derives tools folders from resolved reference paths that have a ".redist" segment before a lib
 * folder, and keeps the ones that exist. Found paths and missing paths are cached in two sets that
 * persist across calls. So one instance returns an accumulated set, and never re-probes a folder
 * already known to be missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PostSharp.Compiler.Client
{
    public class PlugInsHelper
    {
private readonly HashSet<string> nonExistingDirectories = new HashSet<string>();
private readonly HashSet<string> uniquePlugInSearchPaths = new HashSet<string>();

        private static readonly string libPathPart = string.Format("{0}lib{0}", Path.DirectorySeparatorChar);
        private static readonly string searchPathFormat = string.Format("{{0}}{{1}}{0}tools{0}", Path.DirectorySeparatorChar);
        private static readonly string dotRedistPathPart = ".redist";

        /// <summary>
        /// Example: C:\pkgs\Foo.Redist.1.0\lib\net45\Foo.dll. The text before ".redist" is
        /// "C:\pkgs\Foo" and the text between it and \lib\ is ".1.0", giving
        /// C:\pkgs\Foo.1.0\tools\. Only the first occurrence of each marker is considered.
        /// </summary>
        public IEnumerable<string> GetPlugInSearchPaths(IEnumerable<string> resolvedReferences)
        {
            foreach (var reference in resolvedReferences)
            {
                var referenceDirectory = Path.GetDirectoryName(reference);
                if (string.IsNullOrEmpty(referenceDirectory))
                    continue;

                var libPathPartIndex = referenceDirectory.IndexOf(libPathPart, StringComparison.Ordinal);
                if (libPathPartIndex < 0)
                    continue;

                var redistPathPartIndex = referenceDirectory.IndexOf(dotRedistPathPart, StringComparison.OrdinalIgnoreCase);
                var redistPathPartEnd = redistPathPartIndex + dotRedistPathPart.Length;
                // lib must come after the end of the .redist marker, which also keeps the index
                // read below inside the string.
                if (redistPathPartIndex < 0 || libPathPartIndex < redistPathPartEnd)
                    continue;

                // Rejects names such as Foo.Redistributable, where ".redist" is followed by
                // neither a dot nor a separator.
                var redistPathPartNext = referenceDirectory[redistPathPartEnd];
                if (redistPathPartNext != '.' && redistPathPartNext != Path.DirectorySeparatorChar)
                    continue;

                var searchPath = string.Format(searchPathFormat,
                    referenceDirectory.Substring(0, redistPathPartIndex),
                    referenceDirectory.Substring(redistPathPartEnd, libPathPartIndex - redistPathPartEnd));

                AppendPathIfExistsAndAbsent(searchPath);
            }

            // Returns the instance's own set, so it includes results from earlier calls.
            return uniquePlugInSearchPaths;
        }

        /// <summary>
        /// Each distinct path hits the file system at most once. The sets compare paths
        /// case-sensitively, so paths that differ only in case are probed separately.
        /// </summary>
        private void AppendPathIfExistsAndAbsent(string referenceDirectory)
        {
            if (this.uniquePlugInSearchPaths.Contains(referenceDirectory) ||
                this.nonExistingDirectories.Contains(referenceDirectory) )
            {
                return;
            }
            else if (!Directory.Exists(referenceDirectory))
            {
                this.nonExistingDirectories.Add(referenceDirectory);
                return;
            }
            else
            {
                this.uniquePlugInSearchPaths.Add(referenceDirectory);
            }
        }
    }
}
