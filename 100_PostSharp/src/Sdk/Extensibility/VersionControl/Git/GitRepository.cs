/*
 * Checks a git working tree for modifications to files in the repository's Files set by parsing
 * the output of git status --porcelain. AreFilesUnmodifiedImpl returns false with errorDescription
 * set when git cannot be run, when a path is rejected by IsPathValid, or when a matching modified
 * entry is found.
 */
using System;
using System.Globalization;
using System.IO;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl.Git
{
    internal sealed class GitRepository : VcsRepository
    {
        public override string Name
        {
            get { return "git"; }
        }

        public GitRepository( string rootDirectory ) : base( rootDirectory ) { }

        protected override bool AreFilesUnmodifiedImpl( out string errorDescription )
        {
            // A null status means the call failed, and its errorDescription is passed on.
            string status = GitTool.Impl.CallGit( this, "status --porcelain", out errorDescription );
            if ( status == null )
            {
                return false;
            }

            if ( !IsPathValid( this.RootDirectory, "Root directory", out errorDescription ) )
            {
                return false;
            }

            using ( StringReader reader = new StringReader( status ) )
            {
                string line;

                while ( ( line = reader.ReadLine() ) != null )
                {
                    // Porcelain lines hold two status columns, a space, then the path; shorter
                    // lines carry no path and are skipped.
                    if ( line.Length >= 3 )
                    {
                        // https://github.com/git/git/blob/85e23b65d48b1e746cf07f322d4806c43fe44386/Documentation/git-status.txt#L236..L239
                        string change = line.Substring( 0, 2 );

                        // Only the exact code " M" (changed in the work tree, not staged) is
                        // checked; lines such as "M " or "MM" pass.
                        if ( change == " M" )
                        {
                            // Example: " M src/a.cs" gives src/a.cs with / replaced by the
                            // platform separator, which is combined with RootDirectory and looked
                            // up in Files.
                            string file = line.Substring( 3 ).Replace( '/', Path.DirectorySeparatorChar );

                            if ( !IsPathValid( file, "File", out errorDescription ) )
                            {
                                return false;
                            }

                            string fullPath = Path.Combine( this.RootDirectory, file );

                            if ( this.Files.Contains( fullPath ) )
                            {
                                errorDescription = string.Format( CultureInfo.InvariantCulture, "File \"{0}\" in git repository \"{1}\" is modified.", file, this.RootDirectory );
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }
    }
}
