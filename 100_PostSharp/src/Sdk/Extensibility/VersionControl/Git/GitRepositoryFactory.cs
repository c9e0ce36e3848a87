/*
 * Recognizes git repositories by asking FileSystemHelper for a ".git" directory starting from the
 * given directory, and creates a GitRepository for the root it returns.
 */
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl.Git
{
    internal sealed class GitRepositoryFactory : IVcsRepositoryFactory
    {
        public bool TryFindRootDirectory( string fileDirectory, out string rootDirectory )
        {
            rootDirectory = FileSystemHelper.FindDirectoryInPredecessors( fileDirectory, ".git" );
            return rootDirectory != null;
        }

        public VcsRepository CreateRepository( string rootDirectory )
        {
            return new GitRepository( rootDirectory );
        }
    }
}
