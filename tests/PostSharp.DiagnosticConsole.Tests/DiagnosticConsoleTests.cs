/*
 * Drives the diagnostic console form end to end. It writes a one-target project, points WINDIR at
 * a stub tree so the form lists exactly one MSBuild path, and fills the controls found by name. It
 * then clicks start and pumps messages until the button is enabled again. The brief log must show
 * the exit code, and the detailed log, found through the form's private tempLogFile field, must
 * carry the build mode and the task's text. Closing the form must delete that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PostSharp.DiagnosticConsole.Tests
{
    public class DiagnosticConsoleTests : IDisposable
    {
        /// <summary>
        /// The stub tree is found by climbing five levels up from the test output directory, so
        /// this depends on how deep the build output lies.
        /// </summary>
        private static readonly string windir =
            Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/windir" ) );

        private readonly string project = Path.Combine( Path.GetTempPath(), "console-" + Guid.NewGuid().ToString( "N" ) + ".proj" );

        public void Dispose() => File.Delete( this.project );

        /// <summary>
        /// The search covers nested controls and takes the first match. A misspelled name throws
        /// because the result array is empty.
        /// </summary>
        private static T Find<T>( Form form, string name ) where T : Control => (T) form.Controls.Find( name, true )[0];

        [Theory]
        [InlineData( "<Message Importance=\"high\" Text=\"Built with trace $(PostSharpTrace) in $(PostSharpBuild) mode\" />", 0,
                     "Built with trace Categories1;Categories2 in Diag mode" )]
        [InlineData( "<Error Text=\"Broken on purpose\" />", 1, "error : Broken on purpose" )]
        public void RunsTheBuildAndKeepsTheDetailedLog( string task, int exitCode, string logged )
        {
            File.WriteAllText( this.project, "<Project><Target Name=\"Build\">" + task + "</Target></Project>" );
            // WINDIR is set before the form is created, and the assertion below expects the only
            // listed MSBuild to lie under this folder.
            Environment.SetEnvironmentVariable( "WINDIR", windir );

            using ( MainForm form = new MainForm() )
            {
                form.Show();

                ComboBox msbuild = Find<ComboBox>( form, "msbuildComboBox" );
                Assert.Equal( Path.Combine( windir, "Microsoft.NET", "Framework", "v4.0.30319", "MSBuild.exe" ),
                              (string) Assert.Single( msbuild.Items ) );
                msbuild.Text = (string) msbuild.Items[0];
                Find<TextBox>( form, "projectTextBox" ).Text = this.project;
                Find<CheckBox>( form, "diagnosticModeCheckBox" ).Checked = true;
                // The two categories go one per line. The first theory case expects them to reach
                // the build joined as "Categories1;Categories2".
                Find<TextBox>( form, "customTraceCategoriesTextBox" ).Text = "Categories1" + Environment.NewLine + "Categories2";

                Button start = Find<Button>( form, "startButton" );
                start.PerformClick();
                Assert.False( start.Enabled );

                TextBox brief = Find<TextBox>( form, "logTextBox" );
                Stopwatch stopwatch = Stopwatch.StartNew();
                // DoEvents lets the form handle queued messages while the build runs. The loop
                // stops when the button is enabled again or after two minutes, and a timeout shows
                // up as the failed assertion below.
                while ( !start.Enabled && stopwatch.Elapsed < TimeSpan.FromMinutes( 2 ) )
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep( 20 );
                }

                Assert.Contains( "MSBuild exited with code " + exitCode + ".", brief.Text );

                // The detailed log path is read by reflection, so renaming the private tempLogFile
                // field breaks this test.
                string logFile = (string) typeof(MainForm).GetField( "tempLogFile", BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( form );
                string log = File.ReadAllText( logFile );
                Assert.Contains( "PostSharpBuild = Diag", log );
                Assert.Contains( logged, log );

                form.Close();
                // Closing the form must delete the detailed log file.
                Assert.False( File.Exists( logFile ) );
            }
        }
    }
}
