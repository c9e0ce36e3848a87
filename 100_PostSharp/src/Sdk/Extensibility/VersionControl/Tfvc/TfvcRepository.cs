/*
 * Detects TFVC workspaces and checks whether any file in the repository's Files set has a pending
 * edit. The factory takes as root the directory FileSystemHelper returns for the pattern *.vssscc,
 * searched from the file's directory. AreFilesUnmodifiedImpl runs tf status, locates the Change
 * and Local path columns from the header line, checks the delimiter and the first server path
 * line, then scans the rows. Any parsing problem or edited tracked file yields false with
 * errorDescription set.
 */
using System;
using System.Globalization;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl.Tfvc
{
    internal sealed class TfvcRepositoryFactory : IVcsRepositoryFactory
    {
        public bool TryFindRootDirectory( string fileDirectory, out string rootDirectory )
        {
            rootDirectory = FileSystemHelper.FindFileNamePatternInPredecessors( fileDirectory, "*.vssscc" );
            return rootDirectory != null;
        }

        public VcsRepository CreateRepository( string rootDirectory )
        {
            return new TfvcRepository( rootDirectory );
        }
    }

    internal sealed class TfvcRepository : VcsRepository
    {
        public override string Name
        {
            get { return "tfvc"; }
        }

        public TfvcRepository( string rootDirectory ) : base( rootDirectory ) { }

        protected override bool AreFilesUnmodifiedImpl( out string errorDescription )
        {
            string status = TfvcTool.Impl.CallTfvc( this, "status", out errorDescription );
            if ( status == null )
            {
                return false;
            }

            // Fast path: this exact message, ignoring surrounding whitespace, means nothing is
            // pending.
            if ( status.Trim() == "There are no pending changes." )
            {
                return true;
            }

            using ( StringReader reader = new StringReader( status ) )
            {
                string line = reader.ReadLine();
                if ( line == null )
                {
                    errorDescription = string.Format( CultureInfo.InvariantCulture, "Missing header in the status of TFVC repository \"{0}\".", this.RootDirectory );
                    return false;
                }

                // Column offsets come from the header; a missing Change, or a Local path that is
                // missing or placed before Change, rejects the output.
                int changeIndex = line.IndexOf( "Change", StringComparison.Ordinal );
                int localPathIndex = line.IndexOf( "Local path", StringComparison.Ordinal );
                if ( changeIndex < 0 || localPathIndex < changeIndex )
                {
                    errorDescription = string.Format( CultureInfo.InvariantCulture, "Unexpected header format in the status of TFVC repository \"{0}\".", this.RootDirectory );
                    return false;
                }

                line = reader.ReadLine();
                if ( line == null || !line.StartsWith( "-", StringComparison.Ordinal ) )
                {
                    errorDescription = string.Format( CultureInfo.InvariantCulture, "Missing header delimiter in the status of TFVC repository \"{0}\".", this.RootDirectory );
                    return false;
                }

                // The first row after the delimiter must be a server path starting with $/.
                line = reader.ReadLine();
                if ( line == null || !line.StartsWith( "$/", StringComparison.Ordinal ) )
                {
                    errorDescription = string.Format( CultureInfo.InvariantCulture, "Missing project path of the first project in the status of TFVC repository \"{0}\".", this.RootDirectory );
                    return false;
                }

                while ( ( line = reader.ReadLine() ) != null )
                {
                    // A blank line separates projects: a following $/ line is skipped, end of
                    // output ends the loop, and any other line is handled as a row.
                    if ( line.Trim().Length == 0 )
                    {
                        line = reader.ReadLine();
                        if ( line == null || line.StartsWith( "$/", StringComparison.Ordinal ) )
                        {
                            continue;
                        }
                    }

                    // Rows too short to reach the Local path column are ignored.
                    if ( line.Length >= localPathIndex )
                    {
                        // Example: with Change at 20 and Local path at 30, the change text is the
                        // 9 characters from offset 20, trimmed; the -1 leaves out the character
                        // just before Local path.
                        string change = line.Substring( changeIndex, localPathIndex - changeIndex - 1 ).Trim();
                        if ( change == "edit" )
                        {
                            string file = line.Substring( localPathIndex );
                            // The local path is compared with Files as printed; the message shows
                            // it relative to RootDirectory by dropping the root and one separator
                            // character.
                            if ( this.Files.Contains( file ) )
                            {
                                string invalid = file.Substring( this.RootDirectory.Length + 1 );
                                errorDescription = string.Format( CultureInfo.InvariantCulture, "File \"{0}\" in TFVC repository \"{1}\" is modified.", invalid, this.RootDirectory );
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
