/*
 * Groups source documents by the version-control repository that contains their directory, then
 * asks each repository whether its files are unmodified. The constructor looks up each document's
 * directory through VcsRepositoryLookup.Impl and caches directory-to-repository pairs here, so
 * documents in the same folder reuse one lookup. Files with no repository, or whose lookup threw,
 * go into a separate set. AreFilesUnmodified stops at the first repository that reports changes or
 * fails, and adds the repository-less files to that description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility.VersionControl.Git;
using PostSharp.Sdk.Extensibility.VersionControl.Tfvc;

namespace PostSharp.Sdk.Extensibility.VersionControl
{
    internal sealed class VcsManager
    {
        public VcsManager(IEnumerable<ISourceDocument> documents)
        {
            foreach (var document in documents)
            {
                // The document's string form is taken as its file path.
                var documentFileName = ((object)document).ToString();
                try
                {
                    var documentDirectory = Path.GetDirectoryName(documentFileName);

                    VcsRepository repository;
                    // Directories with no repository are never stored, so each document in such a
                    // directory repeats the lookup.
                    if (!repositories.TryGetValue(documentDirectory, out repository))
                    {
                        if (VcsRepositoryLookup.Impl.TryGetOrCreateRepository(documentDirectory, out repository))
                            repositories.Add(documentDirectory, repository);
                    }

                    if (repository != null)
                        repository.Files.Add(documentFileName);
                    else
                        filesWithoutRepository.Add(documentFileName);
                }
                catch (Exception ex)
                {
                    // The failure is kept beside the file name, e.g. "a.cs (message)", and only
                    // surfaces if a repository later reports changes.
                    filesWithoutRepository.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1})", documentFileName, ex.Message));
                }
            }
        }

        public bool HasRepositories => repositories.Count > 0;

        public bool AreFilesUnmodified(out string errorDescription)
        {
            // The lookup returns one instance per repository root, so several directories can map
            // to the same repository; Distinct checks each one only once.
            foreach (var repository in repositories.Values.Distinct())
            {
                try
                {
                    if (!repository.AreFilesUnmodified(out errorDescription))
                    {
                        if (errorDescription == null)
                            throw new AssertionFailedException(string.Format(CultureInfo.InvariantCulture, "There was no error description for a modified repository {0} in \"{1}\".", repository.GetType().Name, repository.RootDirectory));

                        // Repository-less files are mentioned only here; when every repository is
                        // unmodified they do not change the result.
                        if (filesWithoutRepository.Count > 0)
                            errorDescription = string.Format(CultureInfo.InvariantCulture, "{0} The following files do not belong to any VCS repository: {1}", errorDescription, string.Join(", ", filesWithoutRepository));

                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the AssertionFailedException thrown above, so a missing
                    // description becomes an ordinary false result.
                    errorDescription = string.Format(CultureInfo.InvariantCulture, "Error checking {0} repository \"{1}\": {2}", repository.GetType().Name, repository.RootDirectory, PostSharp.Extensibility.Message.GetExceptionStackMessage(ex));
                    return false;
                }
            }

            // With no repositories at all, the result is true.
            errorDescription = null;
            return true;
        }

        private readonly Dictionary<string, VcsRepository> repositories = new Dictionary<string, VcsRepository>(StringComparer.OrdinalIgnoreCase); // directory -> repository
        private readonly HashSet<string> filesWithoutRepository = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
