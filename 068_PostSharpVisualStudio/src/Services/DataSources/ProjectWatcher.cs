/*
 * Keeps one Visual Studio project's symbol file (the project output path with the extension
 * ".pssym") in sync with a SolutionParserActor. UpdateSymbolPath works out the path and keeps a
 * FileSystemWatcher on it, whose change, delete and rename events raise Dirty for subscribers.
 * ScheduleLoad queues a load on the actor only when the file's last write time is newer than the
 * one last recorded, and cancels any earlier load through the shared CancellationTokenSource. It
 * asks the actor to unload when the path is unset, the file is missing, or the MSBuild project
 * imports no PostSharp targets or sets SkipPostSharp. The possiblyLoaded flag records whether an
 * unload is still owed.
 */
using System;
using EnvDTE;
using System.IO;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadAffine( AttributePriority = 1 << 28 )]
    class ProjectWatcher : IDisposable
    {
        private const string symbolFileExtension = ".pssym";
        /// <summary>
        /// MinValue makes the first ScheduleLoad after a path is set see any real file as newer, so
        /// it always enqueues a load.
        /// </summary>
        private DateTime symbolFileTimestamp = DateTime.MinValue;

        [Child(DisableBehaviorPropagation = true)]
        private FileSystemWatcher fileWatcher;

        [Reference]
        private readonly SolutionParserActor solutionParserActor;
        private readonly string projectName;
        private string symbolFilePath;
        [Reference]
        private IProjectAccessor projectAccessor;
        [Reference]
        private global::EnvDTE.Project dteProject;

        [Child(DisableBehaviorPropagation = true)]
        private CancellationTokenSource cancellationTokenSource;

        public EnvDTE.Project Project
        {
            get { return this.dteProject; }
            private set
            {
                this.dteProject = value;
                // A null project yields a null accessor, which IsPostSharpUnavailable treats as
                // PostSharp being unavailable, so ScheduleLoad then unloads.
                this.projectAccessor = value?.GetProjectAccessor();
            }
        }

        public string AssemblyName { get; private set; }


        public event EventHandler Dirty;

        protected ProjectWatcher( [Required] string assemblyName, [Required] EnvDTE.Project project, [Required] SolutionParserActor solutionParserActor )
        {
            this.Project = project;
            // The name is captured once and is the key passed to the actor for both Load and
            // Unload.
            this.projectName = project.Name;
            this.solutionParserActor = solutionParserActor;
            this.AssemblyName = assemblyName;
        }

        void OnFileChanged( object sender, FileSystemEventArgs e )
        {
            try
            {
                TraceUtility.TraceInformation( "{0} has been {1}", e.Name, e.ChangeType );
                this.Dirty?.Invoke( this, EventArgs.Empty );
            }
            catch ( Exception ex )
            {
                // The exception is reported and then rethrown, so it still reaches the watcher's
                // caller.
                ExceptionHandling.PostCriticalExceptionMessage( ex );
                throw;
            }
        }


        /// <summary>
        /// Resolves the symbol path from the project output name and creates, retargets or drops
        /// the watcher to match; ScheduleLoad relies on symbolFilePath being set here.
        /// </summary>
        public void UpdateSymbolPath()
        {
            string project = this.Project.GetProjectOutputName();

            if ( project == null )
            {
                TraceUtility.TraceInformation( "Cannot update symbol path for {0}: GetProjectOutputName returned null.", this.projectName );
                this.symbolFilePath = null;
                return;
            }

            // For example, an output of "bin\Debug\Foo.dll" gives "bin\Debug\Foo.pssym".
            string symbolPath = Path.ChangeExtension( project, symbolFileExtension );

            TraceUtility.TraceInformation( "Symbol file path: {0}.", symbolPath );

            // With no file, the path is cleared and the watcher dropped, so the next ScheduleLoad
            // unloads; Created is not subscribed, so a file that appears later is picked up only
            // by another call here.
            if ( !File.Exists( symbolPath ) )
            {
                TraceUtility.TraceInformation( "The symbol file {0} does not exist.", symbolPath );
                this.symbolFilePath = null;

                if ( this.fileWatcher != null )
                {
                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }

                return;
            }

            // Same path with a live watcher keeps the recorded timestamp, so ScheduleLoad does not
            // reload an unchanged file.
            if ( this.symbolFilePath == symbolPath && this.fileWatcher != null )
            {
                TraceUtility.TraceInformation( "No need to update the FileWatcher for symbol file {0}.", symbolPath );
                return;
            }

            this.symbolFilePath = Path.GetFullPath( symbolPath );
            // A new path resets the timestamp so the next ScheduleLoad loads it whatever its write
            // time.
            this.symbolFileTimestamp = DateTime.MinValue;

            if ( this.fileWatcher != null )
            {
                // An existing watcher is retargeted rather than recreated, keeping its event
                // handlers attached.
                this.fileWatcher.Path = Path.GetDirectoryName( this.symbolFilePath );
                this.fileWatcher.Filter = Path.GetFileName( this.symbolFilePath );
            }
            else
            {
                this.fileWatcher = new FileSystemWatcher( Path.GetDirectoryName( this.symbolFilePath ), Path.GetFileName( this.symbolFilePath ) )
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                this.fileWatcher.Changed += this.OnFileChanged;
                this.fileWatcher.Deleted += this.OnFileChanged;
                this.fileWatcher.Renamed += this.OnFileChanged;
            }
        }

        /// <summary>
        /// True from the moment a load is enqueued until Unload tells the actor to drop it, so
        /// repeated unloads reach the actor only once.
        /// </summary>
        private bool possiblyLoaded;

        /// <summary>
        /// Returns true only when an unload was actually sent to the actor.
        /// </summary>
        private bool Unload()
        {
            this.CancelPreviousLoad();

            if ( this.possiblyLoaded )
            {
                TraceUtility.TraceInformation( "Cancel loading for project {0}.", this.projectName );

                this.solutionParserActor.Unload( this.projectName );
                this.possiblyLoaded = false;

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when a load was enqueued or an unload sent, and false when the loaded data
        /// is already current or there was nothing to unload.
        /// </summary>
        public bool ScheduleLoad()
        {
            TraceUtility.TraceInformation( "Checking symbols for project {0}.", this.projectName );

            if ( string.IsNullOrEmpty( this.symbolFilePath ) )
            {
                TraceUtility.TraceWarning( "Cannot load symbols for project {0}: symbol file path not set.", this.projectName );
                return this.Unload();
            }

            if ( IsPostSharpUnavailable() || this.IsWeavingSymbolFileUnavailable() )
            {
                return this.Unload();
            }

            var symbolFileInfo = new FileInfo( this.symbolFilePath );

            // The comparison is strict: an equal write time counts as up to date. For example,
            // after loading at 10:00, a write at 10:05 triggers a new load and 10:00 again does
            // not.
            if ( this.symbolFileTimestamp < symbolFileInfo.LastWriteTime )
            {
                this.symbolFileTimestamp = symbolFileInfo.LastWriteTime;

                // The old load is cancelled before the new token is created, so only the latest
                // queued load has a live token.
                this.CancelPreviousLoad();

                cancellationTokenSource = new CancellationTokenSource();
                this.possiblyLoaded = true;
                TraceUtility.TraceInformation( "Enqueuing loading for project {0}.", this.projectName );
                this.solutionParserActor.Load( this.projectName, this.AssemblyName, this.symbolFilePath, cancellationTokenSource.Token );

                return true;
            }
            else
            {
                TraceUtility.TraceInformation( "We still have up-to-date information for project {0} (we have {1}, they have {2})", this.projectName, this.symbolFileTimestamp, symbolFileInfo.LastWriteTime );

                return false;
            }
        }

        /// <summary>
        /// The source is nulled after Cancel, so a second call does nothing.
        /// </summary>
        private void CancelPreviousLoad()
        {
            if (this.cancellationTokenSource != null)
            { 
                cancellationTokenSource.Cancel();
                cancellationTokenSource = null;
            }
        }

        private bool IsWeavingSymbolFileUnavailable()
        {
            if ( !File.Exists( this.symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "Symbol file '{0}' not found.", this.symbolFilePath );
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool IsPostSharpUnavailable()
        {
            if (this.projectAccessor == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve project accessor for project '{0}'.", this.dteProject?.GetFullNameSafe() ?? "null");
                return true;
            }

            // ExecuteRead runs the check against the project's MSBuild evaluation object, which is
            // cast to Microsoft.Build.Evaluation.Project.
            return this.projectAccessor.ExecuteRead(
               dteProject,
               msBuildProject => IsPostSharpUnavailable((Microsoft.Build.Evaluation.Project)msBuildProject));
        }

        private bool IsPostSharpUnavailable(Microsoft.Build.Evaluation.Project msBuildProject)
        {
            // A project counts as using PostSharp if any one of the three import marker properties
            // is defined.
            if ( msBuildProject.GetProperty( "PostSharp21Imported" ) == null
                && msBuildProject.GetProperty( "PostSharp20Imported" ) == null
                && msBuildProject.GetProperty( "PostSharp30Imported" ) == null )
            {
                TraceUtility.TraceInformation( "No PostSharp version detected." );
                return true;
            }

            // GetPropertyValue gives an empty string for an undefined property, which does not
            // match "True", so only an explicit true value skips PostSharp.
            if ( msBuildProject.GetPropertyValue( "SkipPostSharp" ).Equals( "True", StringComparison.OrdinalIgnoreCase ) )
            {
                TraceUtility.TraceInformation( "SkipPostSharp is true, PostSharp is not used for project {0}.", this.projectName );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dispose cancels a pending load but does not ask the actor to unload the project.
        /// </summary>
        public void Dispose()
        {
            this.CancelPreviousLoad();

            if ( this.fileWatcher != null )
            {
                // Events are disabled and handlers detached before disposal so no further Dirty
                // notifications arrive.
                this.fileWatcher.EnableRaisingEvents = false;
                this.fileWatcher.Changed -= this.OnFileChanged;
                this.fileWatcher.Deleted -= this.OnFileChanged;
                this.fileWatcher.Renamed -= this.OnFileChanged;
                this.fileWatcher.Dispose();
                this.fileWatcher = null;
            }
        }
    }
}
