/*
 * Watches the weaving symbol file that sits next to a project's build output and tells a solution
 * parser actor when to load or drop that project's symbols. RefreshSymbolPaths works out the file
 * path and keeps at most one FileSystemWatcher aimed at it, and every change, delete or rename of
 * the file raises Dirty. ScheduleLoadAsync checks that the project imports PostSharp and that the
 * file exists, and enqueues a load only when the file was written after the last load it sent. The
 * cancellation source and possiblyLoaded hold the state that Unload uses to cancel and drop a
 * pending or finished load. ScheduleLoadAsync relies on RefreshSymbolPaths having set the path
 * first, and unloads when it has not.
 */
#pragma warning disable

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using Project = Microsoft.Build.Evaluation.Project;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadAffine(AttributePriority = 268435456)]
    internal class ProjectTargetWatcher : IDisposable
    {
        private const string symbolFileExtension = ".pssym";
        /// <summary>
        /// Last write time of the symbol file most recently sent to the actor; DateTime.MinValue
        /// means no load yet, so the next ScheduleLoadAsync call loads.
        /// </summary>
        private DateTime symbolFileTimestamp;
        [Child( DisableBehaviorPropagation = true )]
        private FileSystemWatcher fileWatcher;
        [Reference]
        private readonly SolutionParserActor solutionParserActor;
        private string symbolFilePath;
        [Parent]
        private PsProjectTargetInfo project;
        [Child( DisableBehaviorPropagation = true )]
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set when a load is enqueued and cleared by Unload; it records that the actor may hold
        /// this project, not that loading finished.
        /// </summary>
        private bool possiblyLoaded;
        [Reference]
        private readonly VisualStudioWorkspace workspace;

        public PsProjectTargetInfo Project
        {
            get => this.project;
            private set => this.project = value;
        }


        public string ProjectName { get; }

        public event EventHandler Dirty;

        internal ProjectTargetWatcher( [Required] PsProjectTargetInfo project, [Required] SolutionParserActor solutionParserActor,
            [Required] VisualStudioWorkspace workspace )
        {
            this.symbolFileTimestamp = DateTime.MinValue;

            this.Project = project;
            this.ProjectName = project.Name;
            this.solutionParserActor = solutionParserActor;
            this.workspace = workspace;
        }

        private void OnFileChanged( object sender, FileSystemEventArgs e )
        {
            TraceUtility.TraceInformation("{0} has been {1}", e.Name, e.ChangeType);
            // Changed, Deleted and Renamed all arrive here alike; nothing is reloaded here, so
            // reloading is left to whoever handles Dirty.
            this.Dirty?.Invoke(this, EventArgs.Empty);
        }
        public void RefreshSymbolPaths()
        {
            if ( this.project.OutputPath == null )
            {
                TraceUtility.TraceInformation( "Cannot update symbol path for {0}: this.project.OutputPath is null.",
                    this.ProjectName );

                this.symbolFilePath = null;
                return;
            }

            // For an output path like bin\Debug\App.dll this gives bin\Debug\App.pssym.
            var symbolFilePath = Path.ChangeExtension( this.project.OutputPath, symbolFileExtension );
            TraceUtility.TraceInformation( "Symbol file path: {0}.", symbolFilePath );

            if ( !File.Exists( symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "The symbol file {0} does not exist.", symbolFilePath );
                // Clearing the path makes the next ScheduleLoadAsync take its "path not set"
                // branch and unload.
                this.symbolFilePath = null;

                if (this.fileWatcher != null)
                {
                    // The watcher is dropped while the file is missing; a later call that finds
                    // the file builds a new one.
                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }
                return;
            }

            // Same file already watched, so the watcher and the recorded timestamp are left as
            // they are.
            if ( this.symbolFilePath == symbolFilePath && this.fileWatcher != null )
            {
                TraceUtility.TraceInformation( "No need to update the FileWatcher for symbol file {0}.",
                    symbolFilePath );
                return;
            }

            this.symbolFilePath = Path.GetFullPath( symbolFilePath );
            // Resetting the timestamp means the next ScheduleLoadAsync loads the new file even if
            // it is older than the previous one.
            this.symbolFileTimestamp = DateTime.MinValue;

            if ( this.fileWatcher != null )
            {
                // An existing watcher is retargeted through Path and Filter instead of being
                // recreated.
                this.fileWatcher.Path = Path.GetDirectoryName(this.symbolFilePath);
                this.fileWatcher.Filter = Path.GetFileName(this.symbolFilePath);
            }
            else
            {
                this.fileWatcher = new FileSystemWatcher( Path.GetDirectoryName( this.symbolFilePath ),
                    Path.GetFileName( this.symbolFilePath ) );

                // The filter is the exact file name, so only that one file in the output folder is
                // watched.
                this.fileWatcher.IncludeSubdirectories = false;
                this.fileWatcher.EnableRaisingEvents = true;
                this.fileWatcher.Changed += this.OnFileChanged;
                this.fileWatcher.Deleted += this.OnFileChanged;
                this.fileWatcher.Renamed += this.OnFileChanged;

            }
        }

        /// <summary>
        /// Returns true only if the actor was told to unload; the callers shown ignore the result.
        /// </summary>
        private bool Unload()
        {
            // Cancels first so that an enqueued load still in flight sees its token cancelled
            // before the actor is told to unload.
            this.CancelPreviousLoad();

            if ( this.possiblyLoaded )
            {
                TraceUtility.TraceInformation( "Cancel loading for project {0}.", this.ProjectName );
                this.solutionParserActor.Unload( this.project );
                this.possiblyLoaded = false;

                return true;
            }
            else
            {
                return false;
            }
        }

        public async Task ScheduleLoadAsync()
        {
            try
            {
                TraceUtility.TraceInformation("Checking symbols for project {0}.", this.ProjectName);

                if (string.IsNullOrEmpty(this.symbolFilePath))
                {
                    // Ignore
                    TraceUtility.TraceWarning(
                        "Cannot load symbols for project {0}: symbol file path not set.",
                        this.ProjectName);
                    this.Unload();
                    return;
                }

                // The MSBuild property check runs before the file check; either failure unloads
                // rather than leaving old symbols loaded.
                if (await this.IsPostSharpUnavailableAsync() || this.IsWeavingSymbolFileUnavailable())
                {
                    this.Unload();
                    return;
                }

                var symbolInfo = new FileInfo(this.symbolFilePath);
                // Example: recorded 10:00, file written 10:05, so this loads and records 10:05; a
                // second call on the same file goes to the else branch and loads nothing.
                if (this.symbolFileTimestamp < symbolInfo.LastWriteTime)
                {
                    this.symbolFileTimestamp = symbolInfo.LastWriteTime;
                    // The earlier token is cancelled before the new one is made, so only the
                    // newest load keeps a live token.
                    this.CancelPreviousLoad();

                    this.cancellationTokenSource = new CancellationTokenSource();
                    this.possiblyLoaded = true;

                    TraceUtility.TraceInformation("Enqueuing loading for project {0}.", this.ProjectName);
                    this.solutionParserActor.Load(this.project, this.symbolFilePath, this.cancellationTokenSource.Token);
                }
                else
                {
                    TraceUtility.TraceInformation(
                        "We still have up-to-date information for project {0} (we have {1}, they have {2})",
                        this.ProjectName, this.symbolFileTimestamp, symbolInfo.LastWriteTime);
                }
            }
            catch (ObjectDisposedException e)
            {
                TraceUtility.TraceInformation("ScheduleLoadAsync: {0}", e);
            }
        }

        private void CancelPreviousLoad()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// With a null path File.Exists returns false, so this reports the file as unavailable.
        /// </summary>
        public bool IsWeavingSymbolFileUnavailable()
        {
            var symbolFilePath = this.symbolFilePath;
            if ( !File.Exists( symbolFilePath ) )
            {
                TraceUtility.TraceInformation( "Symbol file '{0}' not found.", symbolFilePath );
                return true;
            }

            return false;
        }

        private ValueTask<bool> IsPostSharpUnavailableAsync()

        {
            // The property check runs on the project's MSBuild model through the project's
            // ExecuteReadAsync.
            return this.project.ExecuteReadAsync( msBuildProject => this.IsPostSharpUnavailable( msBuildProject ) );
        }

        private bool IsPostSharpUnavailable( Project msBuildProject )
        {
            // Any one of the three import markers counts as PostSharp being present.
            if ( msBuildProject.GetProperty( "PostSharp21Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp20Imported" ) == null &&
                 msBuildProject.GetProperty( "PostSharp30Imported" ) == null )
            {
                TraceUtility.TraceInformation( "No PostSharp version detected." );
                return true;
            }


            // GetPropertyValue returns an empty string for a missing property, so an unset
            // SkipPostSharp counts as false; "true" in any case counts as true.
            if ( msBuildProject.GetPropertyValue( "SkipPostSharp" ).Equals( "True",
                StringComparison.OrdinalIgnoreCase ) )
            {
                TraceUtility.TraceInformation( "SkipPostSharp is true, PostSharp is not used for project {0}.",
                    this.ProjectName );
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            // Only the watcher is released; a pending load token is neither cancelled nor unloaded
            // here.
            this.fileWatcher?.Dispose();
        }


    }
}
