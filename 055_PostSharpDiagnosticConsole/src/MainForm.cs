/*
 * Finds MSBuild.exe under the Windows framework folders, builds an MSBuild command line from the
 * form's fields, runs it with both output streams redirected, and streams each line into the brief
 * log. A diagnostic-verbosity file logger meanwhile writes the full log to a temp file. Process
 * events arrive off the UI thread and are posted back with BeginInvoke before any control is
 * touched. Once MSBuild exits, that temp log can be opened in a viewer or saved, gzip-compressed
 * when the name ends in .log.gz. A one-shot timer checks the registry for assembly binding logging
 * shortly after startup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PostSharp.DiagnosticConsole
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The MSBuild process of the latest run; set by startButton_Click and read by the exit
        /// handler for its exit code.
        /// </summary>
        Process process;
        /// <summary>
        /// Path of the full log written by MSBuild's file logger; the same path is reused across
        /// runs, and the file is deleted before each run and when the form closes.
        /// </summary>
        string tempLogFile;
        /// <summary>
        /// Given a fresh value each time a build starts and is still running after launch.
        /// </summary>
        Guid guid;

        public MainForm()
        {
            InitializeComponent();

            // Scans both the 32-bit and the 64-bit framework roots; a root that does not exist
            // adds nothing.
            DiscoverMSBuildPrograms( Path.Combine( "Microsoft.NET", "Framework" ) );
            DiscoverMSBuildPrograms( Path.Combine( "Microsoft.NET", "Framework64" ) );

            // GetTempFileName creates an empty file and returns its path, so the viewer and save
            // actions have a file even before any build.
            tempLogFile = Path.GetTempFileName();
            workingDirectoryTextBox.Text = Environment.CurrentDirectory;
        }

        /// <summary>
        /// Adds each existing WINDIR\directoryName\version\MSBuild.exe to the MSBuild combo box, in
        /// the order GetDirectories returns the folders; an IOException while probing one folder
        /// just skips it.
        /// </summary>
        private void DiscoverMSBuildPrograms( string directoryName )
        {
            string frameworkFolder = Path.Combine( Environment.GetEnvironmentVariable( "WINDIR" ), directoryName );
            if ( !Directory.Exists( frameworkFolder ) ) return;

            string[] versionFolders = Directory.GetDirectories( frameworkFolder );
            foreach ( string versionFolder  in versionFolders)
             {
                 try
                 {
                     string candidateFile = Path.Combine( versionFolder, "MSBuild.exe" );
                     if ( File.Exists( candidateFile ) )
                     {
                         this.msbuildComboBox.Items.Add( candidateFile );
                     }
                 }
                 catch ( IOException )
                 {

                 }
             }
        }

        /// <summary>
        /// Maps null and the combo boxes' "(Default)" entry, in any letter case, to an empty
        /// string, which callers take as "omit this switch"; e.g. "(DEFAULT)" gives "" and
        /// "Release" stays "Release".
        /// </summary>
        private static string RemoveDefaultValue( string s )
        {
            if ( s == null ) return "";
            if ( s.ToLowerInvariant() == "(default)" ) return "";
            return s;
        }

        /// <summary>
        /// Appends one line and scrolls to the end. While the suspend box is checked, lines are
        /// dropped, not buffered. It touches controls, so process handlers reach it only through
        /// BeginInvoke.
        /// </summary>
        private void WriteToLog( string text )
        {
            if ( !suspendBriefLogCheckBox.Checked )
            {
                logTextBox.Text += text + Environment.NewLine;
                logTextBox.SelectionStart = logTextBox.Text.Length;
                logTextBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Formats with string.Format, then applies the quoting rules of the two-argument overload.
        /// </summary>
        private static void AppendArgument( StringBuilder stringBuilder, string argument, params object[] args )
        {
            AppendArgument( stringBuilder, string.Format( argument, args ) );
        }

        /// <summary>
        /// Adds one argument, preceded by a space unless the builder is empty; a null or empty
        /// argument adds nothing. It wraps the argument in quotes only if it has a space and no
        /// quote, so C:\My Proj\a.sln becomes "C:\My Proj\a.sln", while an argument already holding
        /// quotes is left as is.
        /// </summary>
        private static void AppendArgument( StringBuilder stringBuilder, string argument )
        {
            if ( string.IsNullOrEmpty( argument ) )
                return;

            if ( stringBuilder.Length > 0 )
            {
                stringBuilder.Append( ' ' );
            }

            if ( argument.Contains( " " ) && !argument.Contains("\""))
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
            // Checks the MSBuild path, then the project; each failure shows a message and returns
            // before any state changes.
            if ( string.IsNullOrEmpty( msbuildComboBox.Text ) )
            {
                MessageBox.Show( this, "Choose an MSBuild program." );
                return;
            }

            if ( !File.Exists( msbuildComboBox.Text ) )
            {
                MessageBox.Show( this, string.Format( "Cannot find {0}.", msbuildComboBox.Text ) );
                return;
            }


            if ( string.IsNullOrEmpty( projectTextBox.Text ) )
            {
                MessageBox.Show( this, "Choose a project or solution." );
                return;
            }

            if ( !File.Exists( projectTextBox.Text ) )
            {
                MessageBox.Show( this, string.Format( "Cannot find {0}.", projectTextBox.Text ) );
                return;
            }

            // Argument order: the project path, optional /p: and /t: switches, the diagnostic
            // switches, the loggers, then the raw user arguments last.
            StringBuilder buildArgZument = new StringBuilder(1024);
            AppendArgument( buildArgZument, projectTextBox.Text );

            string configuration = RemoveDefaultValue(this.configurationComboBox.Text);
            // E.g. "Release" adds /p:Configuration=Release; "(Default)" adds no switch.
            if (configuration != "") AppendArgument(buildArgZument, "/p:Configuration={0}", configuration);
            string platform = RemoveDefaultValue(this.platformComboBox.Text);
            if (platform != "") AppendArgument(buildArgZument, "/p:Platform={0}", platform);

            string target = RemoveDefaultValue(this.targetComboBox.Text);
            if (target != "") AppendArgument(buildArgZument, "/t:{0}", target);

            string hostName = RemoveDefaultValue(this.hostComboBox.Text);
            if (hostName != "") AppendArgument(buildArgZument, "/p:PostSharpHost={0}", hostName);

            if ( diagnosticModeCheckBox.Checked )
            {
                AppendArgument( buildArgZument, "/p:PostSharpBuild=Diag" );

                // Joins the selected list items and every line of the custom box with semicolons
                // inside quotes, e.g. Timings and Domain give /p:PostSharpTrace="Domain;Timings"
                // because the list is sorted.
                List<string> traceCategories = new List<string>();
                foreach (string category in selectedTraceCategoriesListBox.Items)
                {
                    traceCategories.Add( category );
                }
                traceCategories.AddRange(customTraceCategoriesTextBox.Lines);

                if ( traceCategories.Count > 0  )
                {
                    AppendArgument( buildArgZument, "/p:PostSharpTrace=\"{0}\"", string.Join( ";", traceCategories.ToArray() ) );
                }
            }

            // Runs before the path goes into the logger parameters below, because a failed delete
            // makes DeleteLogFile switch tempLogFile to a new temp file.
            DeleteLogFile();


            // The first extra file logger writes every detail to the temp file, with timestamps,
            // the command line and a performance summary. The console logger is kept minimal since
            // its output feeds the brief log. The logger string holds quotes, so AppendArgument
            // does not wrap it.
            AppendArgument( buildArgZument, "/fileLogger1");
            AppendArgument( buildArgZument,
                string.Format( "/fileLoggerParameters1:LogFile=\"{0}\";Verbosity=Diag;Encoding=UTF-8;ShowTimestamp;ShowCommandLine;PerformanceSummary", tempLogFile ) );
            AppendArgument( buildArgZument, "/consoleLoggerParameters:Verbosity=Minimal" );


            // User arguments are appended unquoted so they can hold several switches; empty text
            // leaves only a trailing space.
            buildArgZument.Append( ' ' );
            buildArgZument.Append( argumentsTextBox.Text );

            logTextBox.Text = "";

            WriteToLog("\"" + msbuildComboBox.Text + "\" " + buildArgZument.ToString() + Environment.NewLine);

            // Output redirection requires UseShellExecute to be false; CreateNoWindow hides the
            // console.
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = msbuildComboBox.Text,
                Arguments = buildArgZument.ToString(),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectoryTextBox.Text
            };

                         

            process = Process.Start( processStartInfo );
            // EnableRaisingEvents must be true for Exited to fire; BeginErrorReadLine and
            // BeginOutputReadLine start asynchronous reading, raising one DataReceived event per
            // line.
            process.Exited += OnProcessExited;
            process.ErrorDataReceived +=OnProcessDataReceived;
            process.OutputDataReceived += OnProcessDataReceived;
            process.EnableRaisingEvents = true;
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // A process already gone at this point is reported as a failed start with its exit
            // code, and the buttons keep their idle state.
            if ( process.HasExited )
            {
                MessageBox.Show( this,
                                 string.Format( "Cannot start MSBuild. MSBuild returned with error {0}.", process.ExitCode ) );
            }
            else
            {
                // View and save stay disabled while MSBuild is still writing the temp log; the
                // exit handler enables them again.
                sendButton.Enabled = false;
                viewButton.Enabled = false;
                startButton.Enabled = false;
                stopButton.Enabled = true;

                guid = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Deletes the temp log if it exists. On any exception it takes a new temp file path
        /// instead, so the next run writes to a different file.
        /// </summary>
        private void DeleteLogFile()
        {
            try
            {
                if ( this.tempLogFile != null )
                {
                    if (File.Exists(this.tempLogFile)) File.Delete(this.tempLogFile);

                }
            }
            catch
            {
                this.tempLogFile = Path.GetTempFileName();
            }
        }

        /// <summary>
        /// Removes the temp log when the form closes.
        /// </summary>
        protected override void OnClosed( EventArgs e )
        {
            DeleteLogFile();
            base.OnClosed( e );
        }

        /// <summary>
        /// Runs on the UI thread. It logs the exit code from the process field and re-enables the
        /// controls that were disabled at start.
        /// </summary>
        private void OnProcessExitedImpl( Object sender, EventArgs e )
        {
            WriteToLog( string.Format( "MSBuild exited with code {0}.", process.ExitCode ) );
            startButton.Enabled = true;
            stopButton.Enabled = false;
            sendButton.Enabled = true;
            viewButton.Enabled = true;
        }

        /// <summary>
        /// Exited is raised off the UI thread, so the work is posted to the form with BeginInvoke,
        /// which does not block the caller.
        /// </summary>
        private void OnProcessExited( object sender, EventArgs e )
        {
            this.BeginInvoke( new EventHandler( OnProcessExitedImpl ), sender, e );
        }

        private void OnProcessDataReceivedImpl( Object sender, DataReceivedEventArgs e )
        {
            WriteToLog( e.Data );
        }

        /// <summary>
        /// Lines from standard output and standard error are posted the same way and interleave in
        /// arrival order. At end of stream e.Data is null, which WriteToLog turns into an empty
        /// line.
        /// </summary>
        private void OnProcessDataReceived( object sender, DataReceivedEventArgs e )
        {
            this.BeginInvoke( new DataReceivedEventHandler( OnProcessDataReceivedImpl ), sender, e );
        }

        private void browseProjectButton_Click( object sender, EventArgs e )
        {
            // Pre-fills the dialog with the current path so it opens there.
            openProjectFileDialog.FileName = projectTextBox.Text;
            if ( openProjectFileDialog.ShowDialog( this ) == DialogResult.OK )
            {
                projectTextBox.Text = openProjectFileDialog.FileName;
            }
        }

        private void unselectTraceCategoryButton_Click( object sender, EventArgs e )
        {
            // Copies the selection into an ArrayList first, because removing items from the list
            // would change its live SelectedItems while they are being enumerated.
            foreach ( string category in new ArrayList( selectedTraceCategoriesListBox.SelectedItems ) )
            {
                availableTraceCategoriesListBox.Items.Add( category );
                selectedTraceCategoriesListBox.Items.Remove( category );
            }
        }

        private void selectTraceCategoryButton_Click( object sender, EventArgs e )
        {
            foreach ( string category in new ArrayList( availableTraceCategoriesListBox.SelectedItems ) )
            {
                availableTraceCategoriesListBox.Items.Remove( category );
                selectedTraceCategoriesListBox.Items.Add( category );
            }
        }

        /// <summary>
        /// The category controls work only in diagnostic mode; categories already selected stay in
        /// the list but startButton reads them only while the box is checked.
        /// </summary>
        private void diagnosticModeCheckBox_CheckedChanged( object sender, EventArgs e )
        {
            availableTraceCategoriesListBox.Enabled = diagnosticModeCheckBox.Checked;
            selectedTraceCategoriesListBox.Enabled = diagnosticModeCheckBox.Checked;
            selectTraceCategoryButton.Enabled = diagnosticModeCheckBox.Checked;
            unselectTraceCategoryButton.Enabled = diagnosticModeCheckBox.Checked;
            customTraceCategoriesTextBox.Enabled = diagnosticModeCheckBox.Checked;
        }

        private void viewButton_Click( object sender, EventArgs e )
        {
            // Tries the launcher under the common program files folder first, then Notepad; if
            // neither starts, nothing happens.
            string  vsLauncherPath = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Microsoft Shared\MSEnv\VSLauncher.exe" );
            if (this.TryViewPackage( vsLauncherPath ) ) return;
            if (TryViewPackage( "notepad.exe" ) ) return;
        }

        /// <summary>
        /// Returns false for a null program or when Process.Start throws, so the caller moves on to
        /// its next choice.
        /// </summary>
        private bool TryViewPackage( string program )
        {
            if ( program == null ) return false;

            try 
            {
                return Process.Start( program, "\"" + tempLogFile ) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the temp log to the chosen file. A name ending in .log.gz, in any case, is
        /// compressed through GZipStream in 8 KB chunks; any other name gets a plain copy that
        /// overwrites the target. The nested usings dispose the gzip stream first, so its footer is
        /// flushed before the file closes. On failure it shows the error and skips Explorer.
        /// </summary>
        private void saveAsButton_Click( object sender, EventArgs e )
        {
            if ( this.saveFileDialog.ShowDialog( this ) == DialogResult.OK )
            {
                try 
                {
                    if ( this.saveFileDialog.FileName.EndsWith( ".log.gz", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        using( Stream sourceLog = File.OpenRead( this.tempLogFile) )
                        {
                            using( Stream targetLog = File.Create( this.saveFileDialog.FileName) )
                            { 
                                using ( Stream gzipStream = new GZipStream(targetLog, CompressionMode.Compress))
                                {
                                    byte[] buffer = new byte[8192];
                                    int bytes;
                                    while ( (bytes = sourceLog.Read(buffer, 0, 8192)) > 0)
                                    {
                                        gzipStream.Write( buffer, 0, bytes );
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
                catch(Exception ex)
                {
                    MessageBox.Show( this, "Could not save the log file: " + ex.Message, "Error", MessageBoxButtons.OK );
                    return;
                }
                            
                // Opens Explorer with the saved file selected.
                Process.Start( "explorer.exe", "/select,\"" + this.saveFileDialog.FileName + "\"" );
            }
        }

        private void browseWorkingDirectoryButton_Click( object sender, EventArgs e )
        {
            if ( workingFolderBrowserDialog.ShowDialog( this )  == DialogResult.OK )
            {
                workingDirectoryTextBox.Text = workingFolderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Disables the timer first so the check runs only once. It reads EnableLog under HKLM
        /// Software\Microsoft\Fusion: a missing key means no warning, while a missing value counts
        /// as 0 and warns. Any exception, such as a value that is not a DWORD failing the int cast,
        /// is swallowed.
        /// </summary>
        private void timer_Tick( object sender, EventArgs e )
        {
            timer.Enabled = false;

            try
            {
                RegistryKey fusionKey = Registry.LocalMachine.OpenSubKey( @"Software\Microsoft\Fusion" );
                if ( fusionKey == null ) return;

                using ( fusionKey )
                {
                    int enableLog = (int)fusionKey.GetValue( "EnableLog", 0 );
                    if ( enableLog != 1 )
                    {
                        MessageBox.Show(this,  "Assembly binding logging is turned off. For complete diagnostic info, please run 'fuslogvw.exe' with elevated privileges, then click on 'Settings' and check 'Log in exception text'.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
                    }
                }
            }
            catch
            {
            }
        }

        private void closeButton_Click( object sender, EventArgs e )
        {
            this.Close();
        }


    }
}
