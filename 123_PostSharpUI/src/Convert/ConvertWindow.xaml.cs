/*
 * Window that collects .csproj and .vbproj files into a list sorted by path and converts the
 * chosen ones with ProjectConverter. Files come in one at a time from a file dialog, or from a
 * recursive folder scan. The scan and the conversion follow the same pattern. A modeless
 * ProgressWindow is shown, and its Cancel sets the shared volatile closing flag. The work runs on
 * a ThreadPool thread, and anything that touches the list or the window is posted back through
 * Dispatcher.BeginInvoke. The conversion loop writes each project's Status and StatusText, so the
 * list shows the outcome per project, and Completed projects are left out of later runs.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Data;

using Forms = System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Interop;
using PostSharp.Convert;
using PostSharp.HQ;
using PostSharp.HQ.Convert;

namespace PostSharp.UI.Convert
{
    /// <summary>
    /// Interaction logic for ConvertWindow.xaml
    /// </summary>
    public partial class ConvertWindow : Window, System.Windows.Forms.IWin32Window 
    {
        /// <summary>
        /// Set to true by the progress window's Cancel and read from a worker thread; volatile so
        /// the scanning thread sees the change. It is reset to false before each new scan or
        /// conversion, and ScanFolder is its only reader.
        /// </summary>
        private volatile bool closing;
        /// <summary>
        /// Progress window of the latest background operation. It is replaced at the start of each
        /// scan or conversion, and the conversion's completion callback clears it only if it still
        /// holds that same window.
        /// </summary>
        private ProgressWindow taskDialog;

        /// <summary>
        /// Bound as the list view's ItemsSource, so additions and removals appear at once.
        /// Worker-thread code never touches it directly; scan results reach it through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private readonly ProjectCollection projects = new ProjectCollection();
        /// <summary>
        /// Supplies the Win32 handle that the IWin32Window implementation returns, so WinForms
        /// dialogs can be shown with this WPF window as their owner.
        /// </summary>
        private readonly WindowInteropHelper windowInteropHelper;

        public ConvertWindow()
        {
            InitializeComponent();
            // The handle is only read from button handlers, which run once the window has been
            // shown and has a Win32 window.
            this.windowInteropHelper = new WindowInteropHelper(this);
            
            this.projectsListView.ItemsSource = projects;

            // Add sorting.
            ICollectionView view = CollectionViewSource.GetDefaultView(this.projectsListView.ItemsSource);
            view.SortDescriptions.Clear();
            // Sorting on the view keeps rows in Path order whatever the insertion order, e.g. scan
            // results that arrive in directory order.
            view.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));

            // Try to find PostSharp.targets in the current directory.
            string mainDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Looks one level above the executable's folder: an exe in X:\a\bin gives
            // X:\a\PostSharp.targets, and GetFullPath collapses the '..'.
            string postsharpTargets = System.IO.Path.GetFullPath(Path.Combine(mainDir, @"..\PostSharp.targets"));
            // If the file is missing, the box stays empty, which startButton_Click treats as "no
            // targets directory".
            if ( File.Exists(postsharpTargets) )
            {
                this.pathTextBox.Text = postsharpTargets;
            }


        }

        private void addProjectButton_Click(object sender, RoutedEventArgs e)
        {
            Forms.OpenFileDialog dialog = new Forms.OpenFileDialog();
            dialog.CheckFileExists = true;
            dialog.Title = "Select a project file";
            dialog.AutoUpgradeEnabled = true;
            // '*.*proj' in the third filter matches any extension that ends in 'proj'.
            dialog.Filter = "C# projects|*.csproj|VB projects|*.vbproj|All projects|*.*proj|All files|*.*";

            // Unlike AddFile, no Contains check is made before adding.
            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) projects.Add(new Project(dialog.FileName));
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void addFolderButton_Click(object sender, RoutedEventArgs e)
        {
            Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog();
            if ( dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK )
            {
                // Reset so a Cancel from an earlier operation does not stop this scan at once.
                this.closing = false;

                this.taskDialog = new ProgressWindow();
                this.taskDialog.Title = "Searching folders";
                this.taskDialog.Text = "The utility is recursively searching for project files inside these folders.";
                this.taskDialog.Owner = this;
                // Cancel only raises the flag. The scan stops when it next enters a folder, and
                // files already posted for adding are still added.
                this.taskDialog.CancelClicked += delegate
                                   {
                                       this.closing = true;
                                   };

                string folder = dialog.SelectedPath;
                // The recursive scan runs on a pool thread. After it returns, Close is posted to
                // the UI thread, and it runs after the AddFile calls the scan has already posted,
                // because BeginInvoke items of equal priority execute in order.
                ThreadPool.QueueUserWorkItem( delegate
                                                  {
                                                      ScanFolder(folder);
                                                      this.Dispatcher.BeginInvoke(new Action(taskDialog.Close));
                                                  });

                // Show is modeless, so the handler returns at once and the UI thread stays free to
                // process the posted AddFile calls.
                this.taskDialog.Show();
            }
        }

        /// <summary>
        /// Depth-first walk that runs on the worker thread. Checking closing on entry makes a
        /// cancel take effect at the next folder. A folder whose listing throws
        /// UnauthorizedAccessException is skipped together with its whole subtree.
        /// </summary>
        private void ScanFolder(string folder)
        {
            if (closing) return;

            string[] files, subFolders;
            try
            {
                // The broad '*.*proj' pattern is narrowed by the switch below to exactly .csproj
                // and .vbproj. That switch compares case-sensitively, so 'A.CSPROJ' is not added.
                files = Directory.GetFiles(folder, "*.*proj");
                subFolders = Directory.GetDirectories(folder);
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            foreach (string file in files)
            {
                switch (Path.GetExtension(file))
                {
                    case ".csproj":
                    case ".vbproj":
                        // Per-iteration copy, so each posted lambda captures its own path.
                        string fileDup = file;
                        // AddFile runs on the UI thread because projects is bound to the list
                        // view.
                        this.Dispatcher.BeginInvoke(new Action(() => this.AddFile(fileDup)));
                        break;
                }
            }

            foreach (string subFolder in subFolders)
            {
                // Lower-cased before matching, so '.SVN' is skipped just as '.svn' is; any folder
                // name not listed below is descended into.
                string subFolderName = Path.GetFileName(subFolder).ToLowerInvariant();
                switch ( subFolderName )
                {
                    case ".svn":
                    case "_svn":
                    case ".hg":
                    case ".csv":
                        //ignore
                        break;

                    default:
                        ScanFolder(subFolder);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. A project is not added if Contains reports it as already present,
        /// which relies on Project's own equality.
        /// </summary>
        private void AddFile(string file)
        {
           Project project = new Project(file);
            if (!this.projects.Contains(project)) 
                this.projects.Add(project);

        }

        /// <summary>
        /// Checks, in order: that the list is not empty, that at least one project is not
        /// Completed, that the user confirms, and that the targets path is valid. Only then does it
        /// start the background conversion.
        /// </summary>
        private void startButton_Click(object sender, RoutedEventArgs e)
        {

            // Perform validations.
            if ( this.projects.Count == 0 )
            {
                MessageBox.Show(this, "Please add a project.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Projects with any status other than Completed are taken, so failed ones are retried.
            // For example, with 5 listed and 2 Completed, 3 are converted.
            List<Project> selectedProjects = new List<Project>(this.projects.Count);
            foreach( Project project in projects)
                if ( project.Status != ProjectStatus.Completed )
                    selectedProjects.Add(project);

            if ( selectedProjects.Count == 0 )
            {
                MessageBox.Show(this, "All projects have already been converted.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Confirm
            if (MessageBox.Show(this, String.Format("Are you sure you want to convert these {0} project(s)?", selectedProjects.Count), "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            // Source-control mode writes relative HintPaths and an Import, which need the targets
            // directory, so an empty path is accepted only when the box is unchecked.
            bool prepareForSourceControl = prepareForSourceInstallCheckBox.IsChecked.GetValueOrDefault();
            string postsharpDirectory;
            if (string.IsNullOrEmpty(pathTextBox.Text))
            {
                if ( prepareForSourceControl )
                {
                    MessageBox.Show(this, "Specify the path to PostSharp.targets.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.pathTextBox.Focus();
                    return;
                }
                // A null directory makes ProjectConverter compute no relative path to it.
                postsharpDirectory = null;

            }
            else
            {
                try
                {
                    // GetDirectoryName runs before the existence check, so a malformed path throws
                    // and is reported by the catch below.
                    postsharpDirectory = Path.GetDirectoryName(this.pathTextBox.Text);

                    if (!File.Exists(this.pathTextBox.Text))
                    {
                        MessageBox.Show(this, String.Format("Cannot find the file '{0}'.", this.pathTextBox.Text), "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, String.Format("The path '{0}' is invalid: {1}", this.pathTextBox.Text, ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Start the conversion.
                    
            this.closing = false;
            this.taskDialog = new ProgressWindow();
            this.taskDialog.Title = "Converting projects";
            this.taskDialog.Text = "The utility is converting the projects.";
            this.taskDialog.Owner = this;
            this.taskDialog.CancelClicked += 
                delegate
                {
                    this.closing = true;
                };

            // selectedProjects is a separate list, so removing rows while the conversion runs does
            // not change what gets converted; no progress callback is passed.
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    this.ConvertProjects(selectedProjects, postsharpDirectory, prepareForSourceControl, null);
                });

            this.taskDialog.Show();


        }



        /// <summary>
        /// Runs on a pool thread. Each project is converted on its own: an exception is written to
        /// the in-memory log and recorded on that project, and the loop goes on to the next one.
        /// </summary>
        private void ConvertProjects(List<Project> projects, string postsharpDirectory, bool prepareForSourceControl, Action<int> progressAction)
        {
            int successes = 0, failures = 0;
            // Captured now, so the completion callback closes this run's window even if taskDialog
            // has been replaced in the meantime.
            ProgressWindow dialog = this.taskDialog;

            StringWriter writer = new StringWriter();
            ProjectConverter converter = new ProjectConverter(postsharpDirectory, writer);

            foreach (Project project in projects)
            {
                try
                {
                    // A false result means the file needed no edits and was left untouched, shown
                    // as "No Change".
                    bool result = converter.ProcessProject(project.Path, prepareForSourceControl, false);
                    project.Status = ProjectStatus.Completed;
                    project.StatusText = result ? "Completed" : "No Change";
                    successes++;
                }
                catch (Exception ex)
                {
                    writer.WriteLine(ex.ToString());
                    project.Status = ProjectStatus.Error;
                    project.StatusText = ex.Message;
                    failures++;
                }

                if (progressAction != null) progressAction(successes + failures);
            }

            // Posted to the UI thread because closing windows and showing message boxes must
            // happen there. For example, 3 successes and 1 failure produce "Only 3 of 4
            // project(s)...".
            Dispatcher.BeginInvoke(new Action(delegate
                                                  {

                                                      dialog.Close();
                                                      // Cleared only if no newer operation has installed
                                                      // its own progress window.
                                                      if (this.taskDialog == dialog)
                                                          this.taskDialog = null;
                                                      if (failures == 0)
                                                      {
                                                          MessageBox.Show(this, String.Format("All {0} project(s) were successfully converted.", successes),
                                                                          "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                                      }
                                                      else
                                                      {
                                                          MessageBox.Show(this, String.Format("Only {0} of {1} project(s) could be successfully converted. Please check the project list for detailed error information.", successes, successes + failures), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                      }

                                                  }));
        }

        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            Forms.OpenFileDialog dialog = new Forms.OpenFileDialog();
            // Pre-fills the dialog with the current path so it opens at that file.
            dialog.FileName = this.pathTextBox.Text;
            dialog.Title = "Select PostSharp.targets";
            dialog.CheckFileExists = true;
            // The filter only admits files named exactly PostSharp.targets.
            dialog.Filter = "PostSharp.targets|PostSharp.targets";
            if (dialog.ShowDialog(this) == Forms.DialogResult.OK)
                this.pathTextBox.Text = dialog.FileName;

        }


        #region IWin32Window Members

        /// <summary>
        /// Handle used when this window is passed as the owner of WinForms dialogs.
        /// </summary>
        public IntPtr Handle
        {
            get { return this.windowInteropHelper.Handle; }
        }

        #endregion

        private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Each pass removes the first selected item, which drops it from the selection. The
            // loop repeats until SelectedIndex is -1, so every selected row is removed.
            while (  this.projectsListView.SelectedIndex >= 0 )
            {
                this.projects.Remove( (Project) this.projectsListView.SelectedItem );
            }
        }
    }
}
