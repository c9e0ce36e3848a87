/*
 * Tracks the ".pssym" symbol file beside a project's build output and loads it into the solution
 * model. PrepareLoad or UpdateSymbolPath must run before Load, because Load needs the symbol path
 * those methods set. Load parses the file only when its last write time is newer than the last one
 * loaded. A FileSystemWatcher on that single file raises Dirty when it changes, is deleted or is
 * renamed; Dispose unloads the symbols and releases the watcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// Watches the symbol file of a project and sends a notification when it changes.
    /// </summary>
    internal class ProjectWatcher : IDisposable
    {
        private FileSystemWatcher fileWatcher;
        /// <summary>
        /// Symbols parsed by the last load; they are unloaded before each reload and on Dispose.
        /// </summary>
        private ProjectInfo projectInfo;
        private readonly SolutionInfo solutionInfo;
        private readonly string projectName;
        /// <summary>
        /// Full path of the symbol file, or null when the project has no output path or the file
        /// does not exist.
        /// </summary>
        private string symbolFilePath;
        /// <summary>
        /// Last write time of the file as last loaded; MinValue means nothing has been loaded for
        /// the current path.
        /// </summary>
        private DateTime symbolFileTimestamp = DateTime.MinValue;

        public ProjectWatcher( string assemblyName, Project project, SolutionInfo solutionInfo)
        {

            if (project == null)
                throw new ArgumentNullException("project");
            if (String.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException("assemblyName");
            if (solutionInfo == null)
                throw new ArgumentNullException("solutionInfo");

            this.Project = project;

            this.projectName = project.Name;
            this.solutionInfo = solutionInfo;
            this.AssemblyName = assemblyName;

        }

        public Project Project { get; private set; }

        public string AssemblyName { get; private set; }

        [ExceptionHandler]
        private void OnFileChanged( object sender, FileSystemEventArgs e )
        {
            // FileSystemWatcher raises this on a thread-pool thread because no SynchronizingObject
            // is set, so Dirty handlers run off the calling thread.
            Trace.TraceInformation( "{0} has been {1}", e.Name, e.ChangeType );
            if ( this.Dirty != null )
                this.Dirty( this, EventArgs.Empty );
        }

        /// <summary>
        /// Detects changes in the project paths.
        /// </summary>
        [RequireGuiThread]
        public void UpdateSymbolPath()
        {
            string projectOutputName = this.Project.GetProjectOutputName();

            // No symbol file.
            if ( projectOutputName == null )
            {
                this.symbolFilePath = null;
                return;
            }

            // Do we have to rebind the file system watcher?
            string newSymbolFile = Path.ChangeExtension( projectOutputName, ".pssym" );
            if ( this.symbolFilePath == newSymbolFile )
                // No change to propagate.
                return;

            Trace.TraceInformation("New symbol file path: {0}.", newSymbolFile);

            // Update path
            this.symbolFilePath = Path.GetFullPath( newSymbolFile );
            // Resetting the timestamp forces the next Load to parse the file at its new path.
            this.symbolFileTimestamp = DateTime.MinValue;

            if ( !File.Exists( newSymbolFile ) )
            {
                // Without a file there is nothing to watch, so the watcher is released and Load
                // will refuse until a later update finds the file.
                this.symbolFilePath = null;
                Trace.TraceInformation("The symbol file does not exist.");
                if (this.fileWatcher != null)
                {
                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }
                return;
            }


            // Update or create file system watcher.

            if (this.fileWatcher != null)
            {
                
                // Retargeting the existing watcher keeps its event subscriptions, so handlers are
                // attached only once.
                this.fileWatcher.Path = Path.GetDirectoryName(this.symbolFilePath);
                this.fileWatcher.Filter = Path.GetFileName(this.symbolFilePath);
            }
            else
            {
                this.fileWatcher = new FileSystemWatcher( Path.GetDirectoryName( this.symbolFilePath ), Path.GetFileName( this.symbolFilePath ) )
                                       {IncludeSubdirectories = false, EnableRaisingEvents = true};

                this.fileWatcher.Changed += this.OnFileChanged;
                this.fileWatcher.Deleted += this.OnFileChanged;
                this.fileWatcher.Renamed += this.OnFileChanged;
            }
        }

        private void LoadImpl()
        {
            if (this.projectInfo != null)
                this.projectInfo.Unload();


            Trace.TraceInformation( "Loading symbols for project {0}.", this.projectName );
            // Replaces the previous symbols with a fresh parse of the current file.
            this.projectInfo = XmlSymbolFileParser.Parse( this.solutionInfo, this.projectName, this.AssemblyName, this.symbolFilePath );
        }

        /// <summary>
        /// Updates <see cref="symbolFilePath"/> in case the project configuration has changed. 
        /// The method does <strong>not</strong> load symbols.
        /// </summary>
        public void PrepareLoad()
        {
            this.UpdateSymbolPath();
        }

        /// <summary>
        /// Returns true only when symbols were actually reloaded. Right after a path change the
        /// timestamp is MinValue, so any existing file is loaded; afterwards it reloads only when
        /// the file has been rewritten since.
        /// </summary>
        public bool Load()
        {
            Trace.TraceInformation("Checking symbols for project {0}.", this.projectName);
            // Check if we have a symbol file path.

            if (string.IsNullOrEmpty(this.symbolFilePath))
            {
                Trace.TraceWarning("Cannot load symbols for project {0}: symbol file path not set.", this.projectName);
                return false;
            }
            
            var fileInfo = new FileInfo(this.symbolFilePath);

            // Check timestamp, and load symbol file only if it was not loaded in this very instance.

            if (this.symbolFileTimestamp < fileInfo.LastWriteTime)
            {
                this.symbolFileTimestamp = fileInfo.LastWriteTime;
                this.LoadImpl();
                return true;
            }
            Trace.TraceInformation( "We still have up-to-date information for project {0} (we have {1}, they have {2})", this.projectName, this.symbolFileTimestamp, fileInfo.LastWriteTime);
            return false;
        }

        /// <summary>
        /// Notification that the project watcher is decoupled from the model.
        /// Unload the loaded informations.
        /// </summary>
        public void Dispose()
        {
            // Only acts when a watcher is bound: it unloads the parsed symbols, disposes the
            // watcher and clears Project.
            if (this.fileWatcher == null)
                return;

            if (this.projectInfo != null)
            {
                this.projectInfo.Unload();
                this.projectInfo = null;
            }

            this.fileWatcher.Dispose();

            this.fileWatcher = null;
            this.Project = null;
        }


        /// <summary>
        /// Raised when the watched symbol file changes, is deleted or is renamed; it carries no
        /// details of the change.
        /// </summary>
        public event EventHandler Dirty;

    }
}
