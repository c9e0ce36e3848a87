/*
 * Builds an MSBuild command line from the form's fields and runs it. Process output streams into
 * an on-screen log, while a full diagnostic log goes to a temporary file that can be viewed or
 * saved. The constructor lists the MSBuild programs found under the Windows .NET framework folders
 * and reserves the temporary log path. startButton_Click validates the input, assembles the
 * arguments through AppendArgument, starts the process and disables the start, view and send
 * buttons until the exit handler enables them again. Process events arrive on worker threads and
 * are posted to the UI thread with BeginInvoke before they touch any control.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace PostSharp.HQ.DiagnosticConsole
{
    public partial class DiagnosticConsoleForm : Form
    {
        /// <summary>
        /// The running MSBuild process, replaced on each start; the exit handler reads its exit
        /// code.
        /// </summary>
        private Process process;
        /// <summary>
        /// Path the MSBuild file logger writes to; the view and save-as actions read it. It is
        /// replaced by a fresh temporary name whenever deleting it fails.
        /// </summary>
        private string tempLogFile;
        /// <summary>
        /// Assigned a new value each time a build starts without exiting at once.
        /// </summary>
        private Guid guid;

        public DiagnosticConsoleForm()
        {
            InitializeComponent();

            // Both the 32-bit and 64-bit framework folders are scanned; a missing folder is
            // skipped, so the combo list may end up empty.
            DiscoverMSBuildPrograms( "Microsoft.NET\\Framework" );
            DiscoverMSBuildPrograms( "Microsoft.NET\\Framework64" );

            // GetTempFileName creates an empty file and returns its path; the file logger later
            // writes into that path.
            this.tempLogFile = Path.GetTempFileName();
            this.workingDirectoryTextBox.Text = Environment.CurrentDirectory;
        }

        private void DiscoverMSBuildPrograms( string directoryName )
        {
            // Each version subfolder, such as %WINDIR%\Microsoft.NET\Framework\v3.5, is checked
            // for MSBuild.exe, and every match is listed.
            string root = Path.Combine( Environment.GetEnvironmentVariable( "WINDIR" ), directoryName );
            if ( !Directory.Exists( root ) )
            {
                return;
            }

            foreach ( string directory in Directory.GetDirectories( root ) )
            {
                // An IOException is swallowed per folder, so one unreadable folder does not stop
                // the scan.
                try
                {
                    string programFile = Path.Combine( directory, "MSBuild.exe" );
                    if ( File.Exists( programFile ) )
                    {
                        this.msbuildComboBox.Items.Add( programFile );
                    }
                }
                catch ( IOException )
                {
                }
            }
        }

        /// <summary>
        /// Maps null and "(Default)" in any letter case to "", so callers can test for "" to leave
        /// an option out; any other text passes through unchanged.
        /// </summary>
        private static string RemoveDefaultValue( string s )
        {
            if ( s == null )
                return "";

            if ( s.ToLowerInvariant() == "(default)" )
                return "";

            return s;
        }

        /// <summary>
        /// Appends one line and scrolls to the end. While the suspend box is checked, the line is
        /// dropped from the screen rather than buffered.
        /// </summary>
        private void WriteToLog( string text )
        {
            if ( !this.suspendBriefLogCheckBox.Checked )
            {
                this.logTextBox.Text += text + Environment.NewLine;
                this.logTextBox.SelectionStart = this.logTextBox.Text.Length;
                this.logTextBox.ScrollToCaret();

            }
        }

        /// <summary>
        /// Formats first, then applies the quoting rules of the overload below; for example
        /// ("/p:Configuration={0}", "Release") appends /p:Configuration=Release.
        /// </summary>
        private static void AppendArgument( StringBuilder stringBuilder, string argument, params object[] args )
        {
            AppendArgument( stringBuilder, string.Format( argument, args ) );
        }

        /// <summary>
        /// Separates arguments with one space. An argument is wrapped in double quotes only if it
        /// has a space and no quote yet, so C:\My Projects\a.sln becomes "C:\My Projects\a.sln".
        /// Null or empty input adds nothing.
        /// </summary>
        private static void AppendArgument( StringBuilder stringBuilder, string argument )
        {
            if ( string.IsNullOrEmpty( argument ) )
                return;

            if ( stringBuilder.Length > 0 )
                stringBuilder.Append( ' ' );

            if ( argument.Contains( " " ) && !argument.Contains( "\"" ) )
            {
                stringBuilder.Append( '"' );
                stringBuilder.Append( argument );
                stringBuilder.Append( '"' );
            }
            else
            {
                stringBuilder.Append( argument );
            }
        }

        private void startButton_Click( object sender, EventArgs e )
        {
            // Validation stops at the first missing or nonexistent path and shows a message; no
            // process is started.
            if ( string.IsNullOrEmpty( this.msbuildComboBox.Text ) )
            {
                MessageBox.Show( this, "Choose an MSBuild program." );
                return;
            }

            if ( !File.Exists( this.msbuildComboBox.Text ) )
            {
                MessageBox.Show( this, string.Format( "Cannot find {0}.", this.msbuildComboBox.Text ) );
                return;
            }

            if ( string.IsNullOrEmpty( this.projectTextBox.Text ) )
            {
                MessageBox.Show( this, "Choose a project or solution." );
                return;
            }

            if ( !File.Exists( this.projectTextBox.Text ) )
            {
                MessageBox.Show( this, string.Format( "Cannot find {0}.", this.projectTextBox.Text ) );
                return;
            }
            

            StringBuilder buffer = new StringBuilder( 1024 );

            // The project path is always the first argument, quoted if it contains a space.
            AppendArgument( buffer, this.projectTextBox.Text );

            // Optional MSBuild properties.
            string configuration = RemoveDefaultValue( this.configurationComboBox.Text );
            if ( configuration != "" )
                AppendArgument( buffer, "/p:Configuration={0}", configuration );

            string platform = RemoveDefaultValue( this.platformComboBox.Text );
            if ( platform != "" )
                AppendArgument( buffer, "/p:Platform={0}", platform );

            // Optional MSBuild target.
            string target = RemoveDefaultValue( this.targetComboBox.Text );
            if ( target != "" )
                AppendArgument( buffer, "/t:{0}", target );

            // Host is always specified, even "Native" or "(Default)".
            string host = RemoveDefaultValue( this.hostComboBox.Text );
            // RemoveDefaultValue never returns null, so this branch always runs; with "(Default)"
            // the argument becomes /p:PostSharpHost= with an empty value.
            if ( host != null )
                AppendArgument( buffer, "/p:PostSharpHost={0}", host );

            // PostSharp diagnostic mode.
            if ( this.diagnosticModeCheckBox.Checked )
            {
                AppendArgument( buffer, "/p:PostSharpBuild=Diag" );

                List<string> selectedTraceCategories = new List<string>();
                

                // Populate the list of categories.
                foreach ( string category in this.selectedTraceCategoriesListBox.Items )
                {
                    selectedTraceCategories.Add( category );
                }

                // Custom categories come one per line of the text box; for example, selected "A"
                // plus a custom line "B" gives A;B.
                selectedTraceCategories.AddRange( this.customTraceCategoriesTextBox.Lines );

                if ( selectedTraceCategories.Count > 0 )
                {
                    // The formatted text already contains quotes, so AppendArgument adds no second
                    // pair; categories A and B yield /p:PostSharpTrace="A;B".
                    AppendArgument( buffer, "/p:PostSharpTrace=\"{0}\"",
                        string.Join( ";", selectedTraceCategories.ToArray() ) );
                }
            }

            // Non-list parameters.

            DeleteLogFile();

            // The log file was just deleted, so the file logger starts fresh. The full diagnostic
            // log goes to tempLogFile while the console shows minimal output.
            AppendArgument( buffer, "/fileLogger1" );
            // This argument contains quotes, so it is appended as is, even if the temporary path
            // has spaces.
            AppendArgument( buffer, 
                "/fileLoggerParameters1:LogFile=\"" + this.tempLogFile + "\";Verbosity=Diag;Encoding=UTF-8;ShowTimestamp;ShowCommandLine;PerformanceSummary" );
            AppendArgument( buffer, "/consoleLoggerParameters:Verbosity=Minimal" );
            // The user's extra arguments are appended raw, keeping their own quoting; an empty box
            // leaves a trailing space.
            buffer.Append( ' ' );
            buffer.Append( this.argumentsTextBox.Text );

            this.logTextBox.Text = "";

            // Echoes the full command line into a log that has just been cleared.
            this.WriteToLog( "\"" + this.msbuildComboBox.Text + "\" " + buffer.ToString() + Environment.NewLine );
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = this.msbuildComboBox.Text,
                Arguments = buffer.ToString(),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = this.workingDirectoryTextBox.Text
            };

            // After the handlers are attached and reading begins, the HasExited check catches a
            // process that ended at once; in that case the buttons keep their state.
            this.process = Process.Start( startInfo );
            this.process.Exited += this.OnProcessExited;
            this.process.ErrorDataReceived += this.OnProcessDataReceived;
            this.process.OutputDataReceived += this.OnProcessDataReceived;
            this.process.EnableRaisingEvents = true;
            this.process.BeginErrorReadLine();
            this.process.BeginOutputReadLine();
            if ( this.process.HasExited )
            {
                MessageBox.Show( this, string.Format( "Cannot start MSBuild. MSBuild returned with error {0}.", this.process.ExitCode ) );
                return;
            }

            // These buttons are enabled again only by OnProcessExitedImpl.
            this.sendButton.Enabled = false;
            this.viewButton.Enabled = false;
            this.startButton.Enabled = false;
            this.stopButton.Enabled = true;

            this.guid = Guid.NewGuid();
        }

        /// <summary>
        /// Any exception from the delete, such as a locked file, is swallowed, and a new temporary
        /// name is taken so the next run writes a fresh file.
        /// </summary>
        private void DeleteLogFile()
        {
            try
            {
                if ( this.tempLogFile != null && File.Exists( this.tempLogFile ) )
                {
                    File.Delete( this.tempLogFile );
                }
            }
            catch
            {
                this.tempLogFile = Path.GetTempFileName();
            }
        }

        /// <summary>
        /// Closing the form removes the temporary log.
        /// </summary>
        protected override void OnClosed( EventArgs e )
        {
            this.DeleteLogFile();
            base.OnClosed( e );
        }

        /// <summary>
        /// Runs on the UI thread via OnProcessExited and restores the button state set by
        /// startButton_Click.
        /// </summary>
        private void OnProcessExitedImpl( object sender, EventArgs e )
        {
            this.WriteToLog( string.Format( "MSBuild exited with code {0}.", this.process.ExitCode ) );

            this.startButton.Enabled = true;
            this.stopButton.Enabled = false;
            this.sendButton.Enabled = true;
            this.viewButton.Enabled = true;
        }

        /// <summary>
        /// Exited is raised off the UI thread; BeginInvoke queues the handler without blocking the
        /// raising thread.
        /// </summary>
        private void OnProcessExited( object sender, EventArgs e )
        {
            // To be sure we are run on the UI thread.
            this.BeginInvoke( new EventHandler(this.OnProcessExitedImpl), sender, e );
        }

        /// <summary>
        /// When a stream closes, e.Data is null, and WriteToLog then adds an empty line.
        /// </summary>
        private void OnProcessDataReceivedImpl( object sender, DataReceivedEventArgs e )
        {
            this.WriteToLog( e.Data );
        }

        /// <summary>
        /// Both standard output and standard error lines arrive here from reader threads and are
        /// posted to the UI thread.
        /// </summary>
        private void OnProcessDataReceived( object sender, DataReceivedEventArgs e )
        {
            this.BeginInvoke( new DataReceivedEventHandler( this.OnProcessDataReceivedImpl ), sender, e );
        }

        private void browseProjectButton_Click(object sender, EventArgs e)
        {
            // The dialog opens on the current path; cancelling leaves the text unchanged.
            this.openProjectFileDialog.FileName = this.projectTextBox.Text;
            if ( this.openProjectFileDialog.ShowDialog( this ) == DialogResult.OK )
            {
                this.projectTextBox.Text = this.openProjectFileDialog.FileName;
            }
        }

        private void unselectTraceCategoryButton_Click( object sender, EventArgs e )
        {
            // The selection is copied into an ArrayList because removing items would otherwise
            // change the collection being enumerated.
            foreach ( string category in new ArrayList( this.selectedTraceCategoriesListBox.SelectedItems ) )
            {
                this.availableTraceCategoriesListBox.Items.Add( category );
                this.selectedTraceCategoriesListBox.Items.Remove( category );
            }
        }

        private void selectTraceCategoryButton_Click( object sender, EventArgs e )
        {
            foreach ( string category in new ArrayList( this.availableTraceCategoriesListBox.SelectedItems ) )
            {
                this.availableTraceCategoriesListBox.Items.Remove( category );
                this.selectedTraceCategoriesListBox.Items.Add( category );
            }
        }

        /// <summary>
        /// The trace category controls are usable only in diagnostic mode, the only mode in which
        /// startButton_Click reads them.
        /// </summary>
        private void diagnosticModeCheckBox_CheckedChanged( object sender, EventArgs e )
        {
            this.availableTraceCategoriesListBox.Enabled = this.diagnosticModeCheckBox.Checked;
            this.selectedTraceCategoriesListBox.Enabled = this.diagnosticModeCheckBox.Checked;
            this.selectTraceCategoryButton.Enabled = this.diagnosticModeCheckBox.Checked;
            this.unselectTraceCategoryButton.Enabled = this.diagnosticModeCheckBox.Checked;
            this.customTraceCategoriesTextBox.Enabled = this.diagnosticModeCheckBox.Checked;
        }

        /// <summary>
        /// VSLauncher under Common Files is tried first, and Notepad only if it cannot start.
        /// </summary>
        private void viewButton_Click( object sender, EventArgs e )
        {
            // Try Visual Studio.
            string vsehost =
                Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonProgramFiles ),
                              @"Microsoft Shared\MSEnv\VSLauncher.exe" );
            if ( this.TryViewPackage( vsehost ) )
                return;

            this.TryViewPackage( "notepad.exe" );
        }

        /// <summary>
        /// Returns true when a process is started; any start failure, such as a missing program,
        /// returns false instead of throwing.
        /// </summary>
        private bool TryViewPackage( string program )
        {
            if ( program == null )
                return false;

            try
            {
                return Process.Start( program, '"' + this.tempLogFile ) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A name ending in .log.gz, in any case, gets a gzip copy written in 8 KB blocks; any
        /// other name gets a plain copy that overwrites an existing file. On success, Explorer
        /// opens with the file selected; on failure, only an error is shown.
        /// </summary>
        private void saveAsButton_Click( object sender, EventArgs e )
        {
            if ( this.saveFileDialog.ShowDialog( this ) == DialogResult.OK )
            {
                try
                {
                    if ( this.saveFileDialog.FileName.EndsWith( ".log.gz", StringComparison.OrdinalIgnoreCase ) )
                    {
                        using ( Stream inStream = File.OpenRead( this.tempLogFile ) )
                        {
                            using ( Stream outStream = File.Create( this.saveFileDialog.FileName ) )
                            {
                                // Disposing the GZipStream writes the compressed tail into
                                // outStream before the outer using closes outStream.
                                using ( Stream compressed = new System.IO.Compression.GZipStream( outStream,
                                                                                                  System.IO.Compression.
                                                                                                      CompressionMode.
                                                                                                      Compress ) )
                                {
                                    byte[] buffer = new byte[ 8192 ];
                                    int read;
                                    while ( ( read = inStream.Read( buffer, 0, 8192 ) ) > 0 )
                                    {
                                        compressed.Write( buffer, 0, read );
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        File.Copy( this.tempLogFile, this.saveFileDialog.FileName, true );
                    }
                }
                catch ( Exception exception )
                {
                    MessageBox.Show( this, "Could not save the log file: " + exception.Message, "Error",
                                     MessageBoxButtons.OK );
                    return;
                }

                Process.Start( "explorer.exe", "/select,\"" + this.saveFileDialog.FileName + "\"" );
            }
        }

        private void browseWorkingDirectoryButton_Click( object sender, EventArgs e )
        {
            if ( this.workingFolderBrowserDialog.ShowDialog( this ) == DialogResult.OK )
            {
                this.workingDirectoryTextBox.Text = this.workingFolderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// The timer runs this once, because it disables itself first. It reads EnableLog under
        /// HKLM Software\Microsoft\Fusion. A missing key returns quietly, and any value other than
        /// 1 (a missing value counts as 0) shows the warning. Exceptions such as denied access or a
        /// non-integer value are swallowed.
        /// </summary>
        private void timer_Tick( object sender, EventArgs e )
        {
            this.timer.Enabled = false;

            try
            {
                using ( RegistryKey fuslogvw = Registry.LocalMachine.OpenSubKey( "Software\\Microsoft\\Fusion" ) )
                {
                    if ( fuslogvw == null )
                        return;

                    int enableLog = (int) fuslogvw.GetValue( "EnableLog", 0 );
                    if ( enableLog != 1 )
                    {
                        MessageBox.Show( this, "Assembly binding logging is turned off. For complete diagnostic info, please run 'fuslogvw.exe' with elevated privileges, then click on 'Settings' and check 'Log in exception text'.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Close raises OnClosed, which deletes the temporary log.
        /// </summary>
        private void closeButton_Click( object sender, EventArgs e )
        {
            this.Close();
        }
    }
}
