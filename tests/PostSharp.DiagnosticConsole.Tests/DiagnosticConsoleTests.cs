using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PostSharp.DiagnosticConsole.Tests
{
    // Gives WinForms a screen: the DISPLAY in force, else an Xvfb server of its own.
    public sealed class XDisplay : IDisposable
    {
        readonly Process xvfb;

        public XDisplay()
        {
            if ( !string.IsNullOrEmpty( Environment.GetEnvironmentVariable( "DISPLAY" ) ) )
            {
                return;
            }

            this.xvfb = Process.Start( new ProcessStartInfo( "Xvfb", "-displayfd 1 -nolisten tcp" )
                                       {
                                           UseShellExecute = false, RedirectStandardOutput = true
                                       } );
            Environment.SetEnvironmentVariable( "DISPLAY", ":" + this.xvfb.StandardOutput.ReadLine().Trim() );
        }

        public void Dispose()
        {
            if ( this.xvfb != null )
            {
                this.xvfb.Kill();
                this.xvfb.WaitForExit();
            }
        }
    }

    // Opens the console's MainForm with WINDIR pointed at stubs/windir (whose MSBuild.exe hands on to
    // `dotnet msbuild`), fills it in as a user does and clicks Start.
    public class DiagnosticConsoleTests : IClassFixture<XDisplay>
    {
        static readonly string repository = Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "../../../../.." ) );

        static T Field<T>( MainForm form, string name )
            => (T) typeof(MainForm).GetField( name, BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( form );

        [Theory]
        [InlineData( "<Message Importance=\"high\" Text=\"Built $(PostSharpBuild) $(PostSharpTrace)\" />", 0 )]
        [InlineData( "<Error Text=\"Broken project\" />", 1 )]
        public void BuildsProjectAndKeepsDetailedLog( string task, int exitCode )
        {
            Assert.Equal( "all", Environment.GetEnvironmentVariable( "MONO_IOMAP" ) ); // the code's paths use '\'
            string folder = Path.Combine( Path.GetTempPath(), "console-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( folder );
            string project = Path.Combine( folder, "tiny.proj" );
            File.WriteAllText( project, "<Project><Target Name=\"Build\">" + task + "</Target></Project>" );
            Environment.SetEnvironmentVariable( "WINDIR", Path.Combine( repository, "stubs", "windir" ) );

            using ( MainForm form = new MainForm() )
            {
                form.Show();
                ComboBox msbuild = Field<ComboBox>( form, "msbuildComboBox" );
                Assert.Equal( 1, msbuild.Items.Count );
                msbuild.SelectedIndex = 0;
                Field<TextBox>( form, "projectTextBox" ).Text = project;
                Field<TextBox>( form, "workingDirectoryTextBox" ).Text = folder;
                Field<CheckBox>( form, "diagnosticModeCheckBox" ).Checked = true;
                Field<TextBox>( form, "customTraceCategoriesTextBox" ).Text = "Trace1";

                typeof(MainForm).GetMethod( "startButton_Click", BindingFlags.Instance | BindingFlags.NonPublic )
                                .Invoke( form, new object[] { form, EventArgs.Empty } );

                Button startButton = Field<Button>( form, "startButton" );
                Stopwatch stopwatch = Stopwatch.StartNew();
                while ( !startButton.Enabled && stopwatch.Elapsed < TimeSpan.FromMinutes( 2 ) )
                {
                    Application.DoEvents();
                }

                string briefLog = Field<TextBox>( form, "logTextBox" ).Text;
                Assert.Contains( "/p:PostSharpBuild=Diag", briefLog );
                Assert.Contains( $"MSBuild exited with code {exitCode}.", briefLog );

                string detailedLog = File.ReadAllText( Field<string>( form, "tempLogFile" ) );
                Assert.Contains( exitCode == 0 ? "Built Diag Trace1" : "Broken project", detailedLog );
                Assert.Contains( "Task Parameter:", detailedLog ); // diagnostic verbosity
                form.Close();
            }

            Directory.Delete( folder, true );
        }
    }
}
