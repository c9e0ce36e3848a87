using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Platform.NetCoreApp;
using PostSharp.Platform.NetFramework;
using PostSharp.Platform.NetStandard20;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Hosting
{
    /// <summary>
    /// The weaver's program on a console: the command line's <c>Main</c> starts it with its arguments. It sets up
    /// the process unless a host did: the platform's system services of the runtime it runs on (on the .NET Framework
    /// or Mono as the .NET Framework hosting initializer does, without its strong-name service, which needs the Windows
    /// runtime host and is created by the pipe server; on .NET when the build client starts it with <c>dotnet</c>) and
    /// the licence manager. It writes the logo, the usage and the
    /// messages to the standard output, messages in the form that MSBuild reads as errors and warnings
    /// (<c>file(line,column): error ID: text</c>).
    /// </summary>
    public sealed class ConsoleProgram : PostSharp.Compiler.Hosting.Program
    {
        public ConsoleProgram( string[] arguments ) : base( arguments )
        {
            if ( !LocalUserLicenseManager.IsInitialized )
            {
                string framework = RuntimeInformation.FrameworkDescription;

                // .NET Framework, or Mono in its place ("Mono …"); .NET is ".NET Core …" or ".NET <version>".
                if ( !framework.StartsWith( ".NET ", StringComparison.Ordinal ) || framework.StartsWith( ".NET Framework", StringComparison.Ordinal ) )
                {
                    InitializeNetFrameworkServices();
                }
                else
                {
                    // Started by the build client's .NET route (dotnet exec).
                    InitializeNetCoreServices();
                }
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
            }
        }

        // Separate methods, so that the platform assembly of the other runtime (which lacks the other initializers)
        // is never asked for them.
        [MethodImpl( MethodImplOptions.NoInlining )]
        private static void InitializeNetFrameworkServices()
        {
            NetFrameworkDefaultSystemServices.Initialize();
            NetFrameworkDefaultPlatformServices.Initialize();
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private static void InitializeNetCoreServices()
        {
            NetCoreAppDefaultSystemServices.Initialize();
            NetCoreAppDefaultPlatformServices.Initialize();
        }

        protected override void PrintLogo()
        {
            Console.Out.WriteLine( ApplicationInfo.CopyrightLine );
            Console.Out.WriteLine();
        }

        protected override void PrintUsage()
        {
            Console.Out.WriteLine( @"Usage: PostSharp.Compiler.Hosting.CommandLine [options] [<project file>] [<input assembly>]

  <input assembly>       Assembly to process (.dll, .exe or .winmdobj); sets the property Input. Also /I:<file>.
  <project file>         Project file (for instance postsharp.config); several files are merged. Also /X:<file>.
  /P:<name>=<value>      Sets a property of the project (environment variables are expanded).
  /A:<file>              Uses an add-in.
  /L:<licenses>          License keys or license server URLs, separated by semicolons.
  /D:<id>                Does not report a message (PSLIC: the licensing messages).
  /S:<id>                Reports a warning as an error (* for every warning).
  /E:<id>[/file][[line,column]][/text]
                         Expects a message (with /U).
  /U                     Fails when a message is unexpected or an expected one is missing.
  /T:<category>          Enables a trace category (* for all).
  /B:<category>          Enables a benchmark category; /BO <file> writes the results, /BK <label> names the run.
  /M:<file>              Writes the usage metrics to a file.
  /Dbin, /Dcch, /Dspl, /Dcfg, /Ducfg, /Dtmp, /Dlog, /Ddep <directory>
                         Directory of binaries, cache, spool, configuration, user configuration, temporary files,
                         logs, dependencies.
  /Cancel:<name>         Named cancellation event of the build client.
  /NoLogo, /NoColor, /Pause, /Attach, /AllowRecovery
  @<file>                Reads more arguments from a file, one per line.
  /?                     Shows this text.

Exit codes: 0 success, 10 invalid command line, 11 error, 12 unhandled exception, 13 unexpected message,
14 missing expected message, 15 intermittent failure (the build client tries again)." );
        }

        protected override void PrintMessage( Message message, string relativeFilePath )
        {
            StringBuilder text = new StringBuilder();

            if ( !string.IsNullOrEmpty( relativeFilePath ) )
            {
                text.Append( relativeFilePath );

                MessageLocation location = message.Location;
                if ( location.StartLine > 0 )
                {
                    text.Append( '(' ).Append( location.StartLine.ToString( CultureInfo.InvariantCulture ) );
                    if ( location.StartColumn > 0 )
                        text.Append( ',' ).Append( location.StartColumn.ToString( CultureInfo.InvariantCulture ) );

                    text.Append( ')' );
                }

                text.Append( ": " );
            }

            this.Write( message.Severity, text, message.MessageId, message.MessageText );

            if ( message.InnerException != null && message.Severity >= SeverityType.Error )
                Console.Out.WriteLine( message.InnerException.ToString() );
        }

        protected override void PrintMessage( SeverityType severity, string messageId, string message )
        {
            this.Write( severity, new StringBuilder(), messageId, message );
        }

        private void Write( SeverityType severity, StringBuilder text, string messageId, string messageText )
        {
            if ( severity < SeverityType.Info )
                return;

            string category = GetCategory( severity );
            if ( category != null )
            {
                text.Append( category );
                if ( !string.IsNullOrEmpty( messageId ) )
                    text.Append( ' ' ).Append( messageId );

                text.Append( ": " );
            }

            text.Append( messageText );

            ConsoleColor? color = this.NoColor ? null : GetColor( severity );
            if ( color != null )
                Console.ForegroundColor = color.Value;

            try
            {
                Console.Out.WriteLine( text.ToString() );
            }
            finally
            {
                if ( color != null )
                    Console.ResetColor();
            }
        }

        private static string GetCategory( SeverityType severity )
        {
            switch ( severity )
            {
                case SeverityType.Warning:
                    return "warning";

                case SeverityType.Error:
                case SeverityType.Fatal:
                case SeverityType.ConfigurationError:
                    return "error";

                default:
                    return null;
            }
        }

        private static ConsoleColor? GetColor( SeverityType severity )
        {
            switch ( severity )
            {
                case SeverityType.Warning:
                    return ConsoleColor.Yellow;

                case SeverityType.Error:
                case SeverityType.Fatal:
                case SeverityType.ConfigurationError:
                    return ConsoleColor.Red;

                case SeverityType.ImportantInfo:
                    return ConsoleColor.White;

                default:
                    return null;
            }
        }

        protected override void Pause()
        {
            Console.Out.WriteLine( "Press Enter to continue." );
            Console.In.ReadLine();
        }
    }
}
