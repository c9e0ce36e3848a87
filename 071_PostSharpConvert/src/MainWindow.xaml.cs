/*
 * Lets the user collect MSBuild project files, one at a time or by recursively scanning a folder,
 * and converts them with ProjectConverter, optionally pointing them at a chosen PostSharp.targets.
 * Folder scans and conversions run on thread-pool threads while a TaskDialog is open, and
 * additions to the bound project list are posted back through the Dispatcher to the UI thread. The
 * shared closing flag and the taskDialog field tie each background job to the dialog that started
 * it. Closing a dialog sets the flag, which stops a folder scan and keeps the finishing code from
 * closing that dialog a second time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using PostSharp.HQ.Convert;

namespace PostSharp.Convert
{
   

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the list view's items. Items are added only on the UI thread, either directly
        /// from a handler or through Dispatcher.BeginInvoke.
        /// </summary>
        private readonly ProjectCollection projects = new ProjectCollection();

        /// <summary>
        /// Set by each TaskDialog's Closing handler on the UI thread and read by pool threads,
        /// hence volatile. It is reset to false before each new dialog is shown.
        /// </summary>
        private volatile bool closing;
        private readonly WindowInteropHelper interopHelper;
        /// <summary>
        /// The dialog running the current job, or null. ConvertProjects captures it so that, when
        /// it finishes, it can tell whether that dialog is still the active one.
        /// </summary>
        private TaskDialog taskDialog;

        public MainWindow()
        {
            this.InitializeComponent();

            
            this.projectsListView.ItemsSource = this.projects;
            // Sorting is applied to the default view rather than to the collection, so the list
            // shows projects ordered by their Path property whatever order they were added in.
            ICollectionView collectionView = CollectionViewSource.GetDefaultView( this.projectsListView.ItemsSource );
            collectionView.SortDescriptions.Clear();
            collectionView.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));

            // Supplies the native window handle used as the owner of the task dialogs.
            this.interopHelper = new WindowInteropHelper(this);

            // Looks for PostSharp.targets one level above the running executable's folder, so an
            // executable in X\bin gives X\PostSharp.targets. The text box is prefilled only when
            // that file exists.
            string postsharpTargetPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                                                                       @"..\PostSharp.targets"));


            if (File.Exists(postsharpTargetPath))
                this.pathTextBox.Text = postsharpTargetPath;

        }

        private void addProjectButton_Click( object sender, RoutedEventArgs e )
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog
            {
                EnsureFileExists = true,
                Title = "Select a project file"
            };

            dialog.Filters.Add(new CommonFileDialogFilter("C# projects", "*.csproj"));
            dialog.Filters.Add(new CommonFileDialogFilter("Visual Basic projects", "*.vbproj"));
            dialog.Filters.Add(new CommonFileDialogFilter("All projects", "*.*proj"));
            dialog.Filters.Add(new CommonFileDialogFilter("All files", "*.*"));

            if ( dialog.ShowDialog( this ) == CommonFileDialogResult.Ok )
            {
                // Files picked here are added without the Contains check that AddFile performs.
                this.projects.Add( new Project( dialog.FileName ) );
            }

        }

        private void closeButton_Click( object sender, RoutedEventArgs e )
        {
            this.Close();
        }

        private void addFolderButton_Click( object sender, RoutedEventArgs e )
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog
            {
                EnsurePathExists = true,
                IsFolderPicker = true,
                Title = "Select the root folder"
            };

            if ( dialog.ShowDialog( this ) == CommonFileDialogResult.Ok )
            {
                string folder = dialog.FileName;
                // Reset so that a flag left by an earlier dialog does not end this scan at once.
                this.closing = false;
                this.taskDialog = new TaskDialog
                {
                    Cancelable = true,
                    Caption = "Searching folders",
                    InstructionText = "Please wait",
                    Text = "The utility is recursively searching for project files inside these folders.",
                    StandardButtons = TaskDialogStandardButtons.Cancel,
                    OwnerWindowHandle = this.interopHelper.Handle,
                    ProgressBar = new TaskDialogProgressBar
                    {
                        State = TaskDialogProgressBarState.Marquee
                    }
                };

                // Any close, whether by Cancel or by code, sets the flag that ScanFolder polls and
                // that stops the completion callback from closing the dialog again.
                this.taskDialog.Closing += ( o, args ) => this.closing = true;

                // Kept in a local because the field is cleared once Show returns, which can happen
                // before the scan finishes.
                TaskDialog searchDialog = this.taskDialog;

                ThreadPool.QueueUserWorkItem( state =>
                {
                    this.ScanFolder( folder );
                    // Posted to the UI thread after the scan ends, and closes the dialog unless it
                    // has already closed.
                    this.Dispatcher.BeginInvoke( new Action( () =>
                    {
                        if ( !this.closing )
                            searchDialog.Close();
                    } ) );

                } );

                // Show returns once the dialog has closed, and only then is the field cleared.
                this.taskDialog.Show();

                this.taskDialog = null;
            }
          
        }

        private void ScanFolder( string folder )
        {
            // Checked on entry to each folder, so cancelling stops the scan before the next folder
            // is read. Files already posted are still added.
            if ( this.closing )
                return;

            string[] files;
            try
            {
                // The *.*proj pattern lists any project-like extension, but the switch below keeps
                // only .csproj and .vbproj. An access error here also skips all of this folder's
                // subfolders.
                files = Directory.GetFiles( folder, "*.*proj" );
            }
            catch ( UnauthorizedAccessException )
            {
                return;
            }
            foreach ( string file in files )
            {
                switch ( Path.GetExtension( file ) )
                {
                    case ".csproj":
                    case ".vbproj":
                        string fileCopy = file;
                        // Adding goes through the Dispatcher because this runs on a pool thread
                        // and the collection is bound to the UI. fileCopy gives each lambda its
                        // own variable.
                        this.Dispatcher.BeginInvoke( new Action( () => this.AddFile( fileCopy ) ) );
                        break;
                }
            }

            string[] subfolders;
            try
            {
                subfolders = Directory.GetDirectories( folder );
            }
            catch ( UnauthorizedAccessException )
            {
                return;
            }
            foreach ( string subfolder in subfolders )
            {
                // Names are lower-cased before matching, so .SVN or .Hg are skipped as well.
                switch ( Path.GetFileName( subfolder ).ToLowerInvariant() )
                {
                    case ".svn":
                    case "_svn":
                    case ".hg":
                    case ".csv":
                        continue;
                }

                // Folders that cannot be read are skipped by the recursive call.
                this.ScanFolder( subfolder );
            }
        }

        private void AddFile( string file )
        {
            // Skipped when Contains already reports the project, which depends on how Project
            // compares for equality.
            Project newProject = new Project( file );

            if ( !this.projects.Contains( newProject ) )
            {
                this.projects.Add( newProject );

            }
        }

        private void startButton_Click( object sender, RoutedEventArgs e )
        {
            if ( this.projects.Count == 0 )
            {
                TaskDialogHelper.Show(this, "Error", "Please add a project.", null, TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Warning);
                return;
            }

            // Projects already Completed are left out, while projects in Error are converted
            // again.
            List<Project> selectedProjects = new List<Project>( this.projects.Count );

            foreach ( Project project in this.projects )
            {
                if ( project.Status != ProjectStatus.Completed )
                    selectedProjects.Add( project );
            }

            if ( selectedProjects.Count == 0 )
            {
                TaskDialogHelper.Show(this, "Error", "All projects have already been converted.", null, TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Warning);
                return;
            }

            const TaskDialogStandardButtons buttons = TaskDialogStandardButtons.Ok | TaskDialogStandardButtons.Cancel;

            if ( TaskDialogHelper.Show( this, "Confirmation", string.Format( "Are you sure you want to convert these {0} project(s)?",
                                                               selectedProjects.Count ), null, buttons, TaskDialogStandardIcon.None ) != TaskDialogResult.Ok )
                return;


            // A null IsChecked (indeterminate) counts as unchecked.
            bool prepareForSourceControl = this.prepareForSourceInstallCheckBox.IsChecked.GetValueOrDefault();
            
            string postsharpDirectory;

            // postsharpDirectory becomes the folder that contains the targets file. With an empty
            // path it is null, which is accepted only when not preparing for source control.
            if ( !string.IsNullOrEmpty( this.pathTextBox.Text ) )
            {
                try
                {
                    // Path errors, such as invalid characters, throw here and are reported by the
                    // catch below.
                    postsharpDirectory = Path.GetDirectoryName(this.pathTextBox.Text);
                    if (!File.Exists(this.pathTextBox.Text))
                    {
                          TaskDialogHelper.Show(this, "Error", "Cannot find PostSharp.targets", null, TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Error);
                          return;                    
                    }

                }
                catch ( Exception ex )
                {
                            TaskDialogHelper.Show(this, "Error", "Invalid path to PostSharp.targets", ex.Message, TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Error);
                    return;
                }
            }
            else
            {
                if ( prepareForSourceControl )
                {
                    TaskDialogHelper.Show(this, "Error", "Specify the path to PostSharp.targets", null, TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Error);
                    return;
                }
                else
                {
                    postsharpDirectory = null;
                }
            }

            // Reset before the new dialog so that a flag left by an earlier dialog does not
            // suppress closing this one.
            this.closing = false;
            // The progress range of 0 to the selected project count matches the running total that
            // ConvertProjects reports after each project.
            this.taskDialog = new TaskDialog
            {
                Caption = "Converting projects",
                Cancelable = true,
                Text = "Please wait",
                InstructionText = "The utility is converting the projects.",
                ProgressBar = new TaskDialogProgressBar
                {
                    Minimum = 0,
                    Maximum = selectedProjects.Count,
                    State = TaskDialogProgressBarState.Normal
                },
                StandardButtons = TaskDialogStandardButtons.Cancel,
                OwnerWindowHandle = this.interopHelper.Handle
            };

            this.taskDialog.Closing += ( o, args ) => this.closing = true;

            TaskDialog convertDialog = this.taskDialog;

            ThreadPool.QueueUserWorkItem(
                delegate
                    {
                        // The progress callback is called on the pool thread and posts the
                        // progress bar update to the UI thread.
                        this.ConvertProjects( selectedProjects, postsharpDirectory, prepareForSourceControl, i => this.Dispatcher.BeginInvoke( new Action( () => convertDialog.ProgressBar.Value = i ) ) );
                    } );

            this.taskDialog.Show();
        }

        private void ConvertProjects( List<Project> projects, string postsharpDirectory, bool prepareForSourceControl, Action<int> progressAction )
        {
            int successes = 0, failures = 0;
            // Read when the job starts so the completion code can tell whether this dialog is
            // still the active one.
            TaskDialog dialog = this.taskDialog;

            StringWriter writer = new StringWriter();
            // Converter output and the text of caught exceptions collect in this in-memory writer.
            ProjectConverter converter = new ProjectConverter(postsharpDirectory, writer);

            foreach ( Project project in projects )
            {
                try
                {
                    // A thrown exception marks only this project as failed, and the loop goes on
                    // with the next one.
                    bool changed = converter.ProcessProject( project.Path, prepareForSourceControl, false );
                    project.Status = ProjectStatus.Completed;
                    project.StatusText = changed ? "Completed" : "No Change";
                    ++successes;
                }
                catch ( Exception ex )
                {
                    writer.WriteLine( ex.ToString() );
                    project.Status = ProjectStatus.Error;
                    project.StatusText = ex.Message;
                    ++failures;
                }

                // Reports the number of projects processed so far; for example, after the third
                // project with one failure it reports 3.
                progressAction( successes + failures );
            }

            // The finishing work runs on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                // Only the dialog this job captured is closed and cleared. If the field now refers
                // to another dialog, that dialog is left alone.
                if (this.taskDialog == dialog)
                {
                    if (!this.closing)
                        this.taskDialog.Close();
                    this.taskDialog = null;
                }

                // With 5 projects and 1 failure, the warning below reads "Only 4 of 5".
                if (failures == 0)
                {
                    TaskDialogHelper.Show(this, "Success", string.Format("All {0} project(s) were successfully converted.", successes), null,
                                      TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Information);
                }
                else
                {

                     TaskDialogHelper.Show(this, "Error", string.Format("Only {0} of {1} project(s) could be successfully converted. Please check the project list for detailed error information.", successes, successes + failures), null,
                                       TaskDialogStandardButtons.Ok, TaskDialogStandardIcon.Warning);
                }
            }));

        }

        private void browseButton_Click( object sender, RoutedEventArgs e )
        {
            // Opens on the path currently in the text box, and the filter shows only files named
            // PostSharp.targets.
            CommonOpenFileDialog dialog = new CommonOpenFileDialog
            {
                DefaultFileName = this.pathTextBox.Text,
                Title = "Select PostSharp.targets",
                EnsureFileExists = true
            };

            dialog.Filters.Add( new CommonFileDialogFilter( "PostSharp.targets", "PostSharp.targets"));

            if ( dialog.ShowDialog( this ) == CommonFileDialogResult.Ok )
            {
                this.pathTextBox.Text = dialog.FileName;
            }

        }


    }
}
