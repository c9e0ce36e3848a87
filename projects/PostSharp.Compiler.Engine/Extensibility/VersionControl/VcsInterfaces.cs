using PostSharp.Sdk.Extensibility.VersionControl.Git;
using PostSharp.Sdk.Extensibility.VersionControl.Tfvc;

// The interfaces of 100's version-control layer (its implementers are 100's factories, tools and lookup; no part declares
// them), written from those implementers.

namespace PostSharp.Sdk.Extensibility.VersionControl
{
    /// <summary>
    /// Recognizes the repositories of one version-control system.
    /// </summary>
    internal interface IVcsRepositoryFactory
    {
        /// <summary>
        /// Finds the root directory of the repository holding a directory (the directory or one of its predecessors).
        /// </summary>
        bool TryFindRootDirectory( string fileDirectory, out string rootDirectory );

        VcsRepository CreateRepository( string rootDirectory );
    }

    /// <summary>
    /// Gives the repository that holds a directory, one object per root directory.
    /// </summary>
    internal interface IVcsRepositoryLookup
    {
        bool TryGetOrCreateRepository( string fileDirectory, out VcsRepository repository );
    }
}

namespace PostSharp.Sdk.Extensibility.VersionControl.Git
{
    /// <summary>
    /// Runs the <c>git</c> command in a repository; gives its output, or <c>null</c> with the error.
    /// </summary>
    internal interface IGitTool
    {
        string CallGit( GitRepository repository, string arguments, out string errorDescription );
    }
}

namespace PostSharp.Sdk.Extensibility.VersionControl.Tfvc
{
    /// <summary>
    /// Runs the TFVC command (<c>tf</c>) in a workspace; gives its output, or <c>null</c> with the error.
    /// </summary>
    internal interface ITfvcTool
    {
        string CallTfvc( TfvcRepository repository, string arguments, out string errorDescription );
    }
}
