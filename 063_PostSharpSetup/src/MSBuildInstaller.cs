/*
 * Adds or removes an MSBuild Import of a targets file in the Custom.After.Microsoft.Common.targets
 * files under the Program Files MSBuild folders for v2.0, v3.5 and v4.0. The constructor builds
 * the list of candidate files. Install or Uninstall edits each one, records it in ModifiedFiles or
 * CreatedFiles, and copies a changed file to a .bak before saving it. The instance is serialized,
 * through State, between that run and a later run. That later run calls Commit, which deletes the
 * backups, or Rollback, which restores them and deletes created files.
 * Program.InstallationBasePath must be set before construction for Install or Uninstall to work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace PostSharp.Setup
{
    [Serializable]
    public sealed class MSBuildInstaller
    {
        /// <summary>
        /// Every MSBuild project element is in this namespace, so created Project and Import
        /// elements must carry it for the msbuild-prefixed XPath to match them.
        /// </summary>
        const string msbuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
        /// <summary>
        /// Marker text written just before each added Import; Uninstall removes a preceding comment
        /// only when its trimmed value equals this text exactly.
        /// </summary>
        const string elementComment = "The following element has been added by PostSharp Setup Program.";

        private readonly XmlNamespaceManager namespaceManager;
        private readonly string postSharpTargetsFile;
        /// <summary>
        /// Matches Import elements directly under the root Project whose Project attribute equals
        /// the full targets path text exactly, so an import of the same file spelled differently is
        /// not found.
        /// </summary>
        private readonly string postsharpTargetsXPath;

        public string Operation;

        /// <summary>
        /// Lists of existing files that were changed, each with a .bak taken before saving; being
        /// public, these lists are what the state file keeps for Commit and Rollback.
        /// </summary>
        public List<string> ModifiedFiles = new List<string>();
        public List<string> CreatedFiles = new List<string>();

        /// <summary>
        /// Private and readonly, so XmlSerializer does not write it; a deserialized instance
        /// rebuilds it in its constructor.
        /// </summary>
        private readonly List<TargetFileInfo> msbuildTargetFiles = new List<TargetFileInfo>();

        public MSBuildInstaller()
        {
            // When the base path is unknown, as in a commit or rollback run that never looks it
            // up, both fields stay null; only Install and Uninstall read them.
            if ( Program.InstallationBasePath != null )
            {
                this.postSharpTargetsFile = Path.Combine( Program.InstallationBasePath, "PostSharp.targets" );
                // Example: base path C:\Tools gives a predicate comparing @Project with C:\Tools\
                // followed by the targets file name.
                this.postsharpTargetsXPath = "/msbuild:Project/msbuild:Import[@Project=\"" + this.postSharpTargetsFile + "\"]";
            }

            this.namespaceManager = new XmlNamespaceManager( new NameTable() );
            // Binding the msbuild prefix lets the XPath address Project and Import elements that
            // sit in the MSBuild default namespace.
            this.namespaceManager.AddNamespace( "msbuild", msbuildNamespace );


            bool programFilesX86Sets = Environment.GetEnvironmentVariable( "ProgramFiles(x86)" ) != null;

            // One or two entries per version: 3 entries in total when ProgramFiles(x86) is not
            // set, 6 when it is.
            foreach ( string version in new string[] { "v2.0", "v3.5", "v4.0" } )
            {
                
                this.msbuildTargetFiles.Add(
                    new TargetFileInfo
                    {
                        Name = Path.Combine( Environment.ExpandEnvironmentVariables( "%ProgramFiles%" ), "MSBuild", version, "Custom.After.Microsoft.Common.targets" ),
                        CreateIfAbsent = true
                    } );

                // ExpandEnvironmentVariables returns an unknown variable unchanged, so this second
                // test confirms the x86 path really expanded.
                if ( programFilesX86Sets
                     && Environment.ExpandEnvironmentVariables( "%ProgramFiles(x86)%" ) != "%ProgramFiles(x86)%" )
                {
                    this.msbuildTargetFiles.Add(
                        new TargetFileInfo
                        {
                            Name = Path.Combine( Environment.ExpandEnvironmentVariables( "%ProgramFiles(x86)%" ), "MSBuild", version, "Custom.After.Microsoft.Common.targets" ),
                            CreateIfAbsent = true
                        } );
                }
            }
        }

        /// <summary>
        /// Returns true only when the file existed and was loaded. When create is set and the file
        /// is missing, it returns false with a new in-memory document holding an empty Project
        /// root. Otherwise it returns false with null. Install tells modify from create by the
        /// return value, and skip by null.
        /// </summary>
        static bool GetXmlDocument( bool create, string msbuildTargetFile, out XmlDocument document )
        {
            if ( File.Exists( msbuildTargetFile ) )
            {
                Trace.TraceInformation( "Loading {0}.", msbuildTargetFile );
                document = new XmlDocument();
                // Keeping existing whitespace means the saved file differs from the original only
                // by the appended nodes.
                document.PreserveWhitespace = true;
                document.XmlResolver = null;
                document.Load( msbuildTargetFile );
                return true;
            }
            else if ( create )
            {
                Trace.TraceInformation( "Creating {0}.", msbuildTargetFile );
                document = new XmlDocument();
                XmlElement root = document.CreateElement( "Project", msbuildNamespace );
                document.AppendChild( root );
                return false;
            }
            else
            {
                document = null;
                return false;
            }
        }

        static void BackupFile( string msbuildTargetFile )
        {
            Trace.TraceInformation( "Copying {0} to {0}.bak.", msbuildTargetFile );
            // Overwrites any earlier .bak; Rollback copies this file back over the original and
            // Commit deletes it.
            File.Copy( msbuildTargetFile, msbuildTargetFile + ".bak", true );
        }

        #region Install and uninstall

        public void Install()
        {
            this.Operation = "install";

            foreach ( var target in this.msbuildTargetFiles )
            {
                Trace.TraceInformation( "Considering {0}.", target.Name );
                bool fileExists = GetXmlDocument( target.CreateIfAbsent, target.Name, out XmlDocument msbuildTargets );
                if ( msbuildTargets == null )
                {
                    Trace.TraceInformation( "File {0} does not exist.", target.Name );
                    continue;
                }

                var nodes = msbuildTargets.SelectNodes( this.postsharpTargetsXPath, this.namespaceManager );
                // A file that already has the Import is left untouched and not recorded, so
                // Rollback neither restores nor deletes it.
                if ( nodes != null && nodes.Count > 0 )
                {
                    Trace.TraceInformation( "No change necessary in file {0}.", target.Name );
                    continue;
                }

                // We have to create an element.
                if ( fileExists )
                {
                    Trace.TraceInformation( "Modifying {0}.", target.Name );
                    this.ModifiedFiles.Add( target.Name );
                    // The backup is taken before Save, so the .bak holds the content from before
                    // the Import was added.
                    BackupFile( target.Name );
                }
                else
                {
                    Trace.TraceInformation( "Creating {0}.", target.Name );
                    this.CreatedFiles.Add( target.Name );
                }

                XmlElement element = msbuildTargets.CreateElement( "Import", msbuildNamespace );
                element.SetAttribute( "Project", this.postSharpTargetsFile );
                // The condition makes MSBuild skip the import when the opt-out property is
                // non-empty or the targets file is missing, so builds keep working after that file
                // is removed.
                element.SetAttribute( "Condition", " '$(DontImportPostSharp)' == '' AND Exists('" + this.postSharpTargetsFile + "')" );

                msbuildTargets.DocumentElement.AppendChild( msbuildTargets.CreateComment( elementComment ) );
                // The newline separates marker and Import; after the file is reloaded it parses as
                // whitespace, which Uninstall skips when looking back for the marker.
                msbuildTargets.DocumentElement.AppendChild( msbuildTargets.CreateTextNode( Environment.NewLine ) );
                msbuildTargets.DocumentElement.AppendChild( element );
                string directory = Path.GetDirectoryName( target.Name );
                // The MSBuild version folder of a file being created may not exist yet, and Save
                // would fail without it.
                if ( !Directory.Exists( directory ) )
                {
                    Trace.TraceInformation( "Creating the directory {0}.", directory );
                    Directory.CreateDirectory( directory );
                }

                Trace.TraceInformation( "Saving {0}.", target.Name );
                msbuildTargets.Save( target.Name );
            }
        }

        public void Uninstall()
        {
            this.Operation = "uninstall";

            foreach ( var target in this.msbuildTargetFiles )
            {
                // Load the document.
                GetXmlDocument( false, target.Name, out XmlDocument document );
                if ( document == null )
                {
                    // The file does not exist.
                    continue;
                }

                // Iterate over all elements.
                bool modified = false;
                // Every matching Import in the file is removed, not only the first, along with its
                // marker comment.
                foreach ( XmlNode node in document.SelectNodes( this.postsharpTargetsXPath, this.namespaceManager ) )
                {
                    modified = true;
                    XmlNode preceding = node.PreviousSibling;
                    // Walking back over whitespace finds the marker even when newlines or
                    // indentation separate it from the Import.
                    while ( preceding != null && preceding is XmlWhitespace )
                    {
                        preceding = preceding.PreviousSibling;
                    }

                    if ( preceding is XmlComment comment && comment.Value.Trim() == elementComment )
                    {
                        node.ParentNode.RemoveChild( comment );
                    }

                    node.ParentNode.RemoveChild( node );
                }

                if ( modified )
                {
                    Trace.TraceInformation( "Modifying {0}.", target.Name );
                    this.ModifiedFiles.Add( target.Name );
                    // Removal so far is only in memory, so the .bak still holds the file with the
                    // Import.
                    BackupFile( target.Name );
                    Trace.TraceInformation( "Saving {0}.", target.Name );
                    document.Save( target.Name );
                }
            }
        }

        #endregion

        #region Committing and Rollback

        public void Commit()
        {
            // Runs in a later process on the deserialized list; a .bak that is already gone is
            // only logged.
            foreach ( string fileName in ModifiedFiles )
            {
                if ( File.Exists( fileName + ".bak" ) )
                {
                    Trace.TraceInformation( "Deleting {0}.bak.", fileName );
                    File.Delete( fileName + ".bak" );
                }
                else
                {
                    Trace.TraceInformation( "File {0}.bak does not exist any more.", fileName );
                }
            }
        }

        public void Rollback()
        {
            // Modified files are restored from their .bak first, then files this run created are
            // deleted; a created file was never added to ModifiedFiles, so it has no backup to
            // copy.
            foreach ( string fileName in ModifiedFiles )
            {
                if ( File.Exists( fileName + ".bak" ) )
                {
                    Trace.TraceInformation( "Copying {0}.bak to {0}.", fileName );
                    File.Copy( fileName + ".bak", fileName, true );
                    Trace.TraceInformation( "Deleting {0}.bak.", fileName );
                    File.Delete( fileName + ".bak" );
                }
                else
                {
                    Trace.TraceInformation( "File {0}.bak does not exist any more.", fileName );
                }
            }

            foreach ( string fileName in CreatedFiles )
            {
                if ( File.Exists( fileName ) )
                {
                    Trace.TraceInformation( "Deleting {0}.", fileName );
                    File.Delete( fileName );
                }
                else
                {
                    Trace.TraceInformation( "File {0}.bak does not exist any more.", fileName );
                }
            }
        }

        #endregion

        /// <summary>
        /// A candidate target path, plus whether Install may create it when absent.
        /// </summary>
        class TargetFileInfo
        { 
            public string Name;
            public bool CreateIfAbsent;
        }
    }
}
