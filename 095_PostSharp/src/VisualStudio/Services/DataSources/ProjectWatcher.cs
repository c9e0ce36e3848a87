using System;
using System.IO;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using PostSharp.Aspects;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadAffine]
    internal class ProjectWatcher : IDisposable
    {
        private const string symbolFileExtension = ".pssym";
        private DateTime symbolFileTimestamp = DateTime.MinValue;

        [Child( DisableBehaviorPropagation = true )]
        private FileSystemWatcher fileWatcher;
        
        [Reference]
        private readonly SolutionParserActor solutionParserActor;

        private readonly string projectName;
        private string symbolFilePath;
    
        [Reference]
        private IProjectAccessor projectAccessor;

        [Reference]
        private Project dteProject;

        [Child( DisableBehaviorPropagation = true )]
        private CancellationTokenSource cancellationTokenSource;
        private bool possiblyLoaded;

        public ProjectWatcher( [Required] string assemblyName, [Required] Project project, [Required] SolutionParserActor solutionParserActor )
        {
            this.Project = project;
            this.projectName = project.Name;
            this.solutionParserActor = solutionParserActor;
            this.AssemblyName = assemblyName;
        }
    
        public Project Project
        {
            get { return this.dteProject; }
            private set
            {
                this.dteProject = value;
                this.projectAccessor = value?.GetProjectAccessor();
            }
        }

        public string AssemblyName { get; private set; }

        public event EventHandler Dirty;

        private void OnFileChanged( object sender, FileSystemEventArgs e )
        {
            try
            {
                TraceUtility.TraceInformation( "{0} has been {1}", e.Name, e.ChangeType );
                this.Dirty?.Invoke( this, EventArgs.Empty );
            }
            catch
            {
                // Make sure we don't crash VS.
            }
        }

        public void UpdateSymbolPath()
        {
            var projectOutputName = this.Project.GetProjectOutputName();
            if ( projectOutputName == null )
            {
                TraceUtility.TraceInformation(
                    "Cannot update symbol path for {0}: GetProjectOutputName returned null.", this.projectName );
                this.symbolFilePath = null;
                return;
            }

            var newSymbolPath = Path.ChangeExtension( projectOutputName, ProjectWatcher.symbolFileExtension );
                
            TraceUtility.TraceInformation( "Symbol file path: {0}.", newSymbolPath );

            if ( !File.Exists( newSymbolPath ) )
            {
                TraceUtility.TraceInformation( "The symbol file {0} does not exist.", newSymbolPath );
                this.symbolFilePath = null;
                if (this.fileWatcher != null)
                {
                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }
                return;
            }

            if ( this.symbolFilePath == newSymbolPath && this.fileWatcher != null )
            {
                // The path did not change, don't do anything. 
                TraceUtility.TraceInformation( "No need to update the FileWatcher for symbol file {0}.", newSymbolPath );
                return;
            }

            // The path changed. Update symbolFilePath and the FileWatcher.
            this.symbolFilePath = Path.GetFullPath( newSymbolPath );

            // Update timestamp now, not when we create a new watcher for the first time
            // because, during the initialization, the handler may try to re-parse even
            // for a old file while the initialization is running.
            this.symbolFileTimestamp = DateTime.MinValue;


            if ( this.fileWatcher != null )
            {
                // If we have already a FileSystemWatcher, just change the path.
                this.fileWatcher.Path = Path.GetDirectoryName( this.symbolFilePath );
                this.fileWatcher.Filter = Path.GetFileName( this.symbolFilePath );
            }
            else
            {
                // Create's the FileSystemWatcher.
                this.fileWatcher = new FileSystemWatcher( Path.GetDirectoryName( this.symbolFilePath ), Path.GetFileName( this.symbolFilePath ) )
                {
                    // Do not monitor subdirectories for performance reasons.
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                this.fileWatcher.Changed += this.OnFileChanged;
                this.fileWatcher.Deleted += this.OnFileChanged;
                this.fileWatcher.Renamed += this.OnFileChanged;
            }
        }

        private bool Unload()
        {
            this.CancelPreviousLoad();

            if ( !this.possiblyLoaded )
                return false;
            
            TraceUtility.TraceInformation( "Cancel loading for project {0}.", this.projectName );

            // Send a message so that actor records that we don't need the data source anymore.
            this.solutionParserActor.Unload( this.projectName );
            this.possiblyLoaded = false;
            return true;
        }

        public bool ScheduleLoad()
        {
            TraceUtility.TraceInformation( "Checking symbols for project {0}.", this.projectName );

            if ( string.IsNullOrEmpty( this.symbolFilePath ) )
            {
                TraceUtility.TraceWarning(
                    "Cannot load symbols for project {0}: symbol file path not set.", this.projectName );
                return this.Unload();
            }

            if (this.IsPostSharpUnavailable() || this.IsWeavingSymbolFileUnavailable())
            {
                return this.Unload();
            }

            // Check if the timestamp changed.
            var fileInfo = new FileInfo( this.symbolFilePath ); 
            if ( this.symbolFileTimestamp < fileInfo.LastWriteTime )
            {
                // We have an updated version of the file.
                this.symbolFileTimestamp = fileInfo.LastWriteTime;

                this.CancelPreviousLoad();

                this.cancellationTokenSource = new CancellationTokenSource();
                this.possiblyLoaded = true; 
                TraceUtility.TraceInformation( "Enqueuing loading for project {0}.", this.projectName );
                this.solutionParserActor.Load( this.projectName, this.AssemblyName, this.symbolFilePath, this.cancellationTokenSource.Token );
                return true;
            }
            else
            {
                // We already have the latest available information.

                TraceUtility.TraceInformation( "We still have up-to-date information for project {0} (we have {1}, they have {2})", this.projectName, this.symbolFileTimestamp, fileInfo.LastWriteTime );
                return false;
            }
        }

        private void CancelPreviousLoad()
        {
            if ( this.cancellationTokenSource != null )
            {
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Checks if the weaving symbol path has been set and the file is present.
        /// </summary>
        /// <returns>true if <see cref="symbolFilePath"/> is null or the file is not present.</returns>
        private bool IsWeavingSymbolFileUnavailable()
        {
            if ( !File.Exists( this.symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "Symbol file '{0}' not found.", this.symbolFilePath );
                // symbolFilePath will be set to null when handling the file watcher event for
                // the deletion of the symbol file.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if PostSharp is missing or not active.
        /// </summary>
        /// <returns>true if no PostSharp import is found or PostSharp is skipped for the project.</returns>
        private bool IsPostSharpUnavailable()
        {
            if ( this.projectAccessor == null )
            {
                TraceUtility.TraceInformation( "Cannot retrieve project accessor for project '{0}'.", this.dteProject?.GetFullNameSafe() ?? "null" );
                return true;
            }

            return this.projectAccessor.ExecuteRead(
                this.dteProject,
                msBuildProject => this.IsPostSharpUnavailable((Microsoft.Build.Evaluation.Project) msBuildProject) );
        }

        /// <summary>
        /// Checks whether PostSharp is missing or not active.
        /// </summary>
        /// <returns>true if no PostSharp import is found or PostSharp is skipped for the project.</returns>
        private bool IsPostSharpUnavailable(Microsoft.Build.Evaluation.Project msBuildProject)
        {
            if ( msBuildProject.GetProperty( "PostSharp21Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp20Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp30Imported" ) == null )
            {
                TraceUtility.TraceInformation( "No PostSharp version detected." );
                return true;
            }

            if ( msBuildProject.GetPropertyValue( "SkipPostSharp" )
                .Equals( "True", StringComparison.OrdinalIgnoreCase ) )
            {
                TraceUtility.TraceInformation( "SkipPostSharp is true, PostSharp is not used for project {0}.", this.projectName );
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            if ( this.fileWatcher != null )
            {
                this.fileWatcher.EnableRaisingEvents = false;
                this.fileWatcher.Dispose();
                this.fileWatcher = null;
            }

            this.CancelPreviousLoad();
        }
    }
}
