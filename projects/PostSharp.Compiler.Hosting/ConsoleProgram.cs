/*
 * Adapts the host program to a console. The constructor makes sure the process-wide system,
 * platform, strong-name and licence services are registered once, and the overrides write the base
 * program's logo, usage text and messages. Initialization is serialized by a lock and skipped when
 * the licence manager is already initialized, so only the first caller, and only in a domain no
 * other host set up, registers the services. Messages are formatted as "file(line,column): kind
 * id: text". Warnings and worse go to standard error, and colour is used only on an interactive
 * console.
 */
using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Platform.NetStandard20;
using PostSharp.Platform.NetFramework;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Hosting
{
    /// <summary>
    /// The compiler host as a console program (the command line's <c>Main</c>, and the native host when it is not a
    /// pipe server): the driver of <see cref="Compiler.Hosting.Program"/> writing its logo, usage and messages to the
    /// console. When no host initialized the application domain before, it starts the platform services and the
    /// licence manager itself.
    /// </summary>
    public sealed class ConsoleProgram : Compiler.Hosting.Program
    {
        /// <summary>
        /// A private lock object so that concurrent constructions cannot register the services
        /// twice.
        /// </summary>
        private static readonly object initializationSync = new object();

        public ConsoleProgram( string[] arguments ) : base( arguments )
        {
            // Runs after the base constructor has taken the arguments; every instance calls it,
            // but only the first does any work.
            InitializeHost();
        }

        internal static void InitializeHost()
        {
            lock ( initializationSync )
            {
                // The licence manager is initialized last, at the end of this block. So a domain
                // whose licence manager is ready is taken to have all its services registered.
                if ( LocalUserLicenseManager.IsInitialized )
                    return;

                // mscorlib is the core library of the .NET Framework and of Mono; .NET has its own.
                if ( typeof(object).Assembly.GetName().Name == "mscorlib" )
                {
                    InitializeNetFrameworkSystemServices();
                    SystemServiceLocator.SetService<IDebuggingService>( new NetFramework.NetFrameworkDebuggingService(), true );
                }
                else
                {
                    NetCoreAppDefaultSystemServices.Initialize();
                    SystemServiceLocator.SetService<IDebuggingService>( new NetStandardDebuggingService(), true );
                }

                // Platform services are set on both runtimes, after the system services of the
                // runtime found.
                NetFrameworkDefaultPlatformServices.Initialize();

                // The PE writer signs through the strong-name service; Mono and .NET have no native strong-name
                // interface, so the engine's managed one does it.
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
                // Last step, which marks the whole sequence as done for later calls.
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
            }
        }

        // A method of its own: on .NET the platform layer has no such class, and this method is never compiled there.
        private static void InitializeNetFrameworkSystemServices()
        {
            NetFrameworkDefaultSystemServices.Initialize();
        }

        protected override void PrintUsage()
        {
            Console.WriteLine( "Usage: PostSharp.Compiler.Hosting.CommandLine [options] <input assembly> [project file]" );
            Console.WriteLine();
            Console.WriteLine( "  <input.dll|.exe|.winmdobj>  the assembly to build (property Input)" );
            Console.WriteLine( "  <file>, /X:<file>           a project file (default: the built-in project)" );
            Console.WriteLine( "  /P:<name>=<value>           sets a project property" );
            Console.WriteLine( "  /A:<add-in>                 activates an add-in" );
            Console.WriteLine( "  /L:<license>[;<license>]    licence keys or licence-server addresses" );
            Console.WriteLine( "  /D:<id>  /S:<id>|*          disables a message; reports a warning (all: *) as an error" );
            Console.WriteLine( "  /E:<id>[/file][[coords]][/text]  a message that must be received (with /u)" );
            Console.WriteLine( "  /u                          fails on unexpected and missing expected messages" );
            Console.WriteLine( "  /T:<category>|*  /B:<category>  trace and benchmark categories; /bo <file>, /bk <input>" );
            Console.WriteLine( "  /M:<file>                   writes the usage metrics to a file" );
            Console.WriteLine( "  @<file>                     reads more arguments from a file, one a line" );
            Console.WriteLine( "  /cancel:<name>  /attach  /allowrecovery  /requiresvsix  /vsixversion:<v>" );
            Console.WriteLine( "  /dbin /dcch /dspl /dcfg /ducfg /dtmp /dlog /ddep <dir>  the program's folders" );
            Console.WriteLine( "  /nologo  /nocolor  /pause  /?" );
        }

        protected override void PrintLogo()
        {
            Console.WriteLine( ApplicationInfo.BannerName );
            Console.WriteLine( ApplicationInfo.CopyrightLine );
            Console.WriteLine();
        }

        /// <summary>
        /// The relative path given by the caller wins over the location's file. For example, file
        /// "A.cs" with StartLine 12 and StartColumn 0 gives "A.cs(12,1): ". StartLine 0 gives
        /// "A.cs: ", and no file gives no prefix.
        /// </summary>
        protected override void PrintMessage( Message message, string relativeFilePath )
        {
            MessageLocation location = message.Location;
            string file = relativeFilePath ?? location?.File;
            string prefix = "";

            if ( !string.IsNullOrEmpty( file ) )
            {
                prefix = location.StartLine > 0
                    ? string.Format( "{0}({1},{2}): ", file, location.StartLine, Math.Max( location.StartColumn, 1 ) )
                    : file + ": ";
            }

            this.Write( message.Severity, prefix + FormatBody( message.Severity, message.MessageId, message.MessageText ) );
        }

        protected override void PrintMessage( SeverityType severity, string messageId, string message )
        {
            this.Write( severity, FormatBody( severity, messageId, message ) );
        }

        /// <summary>
        /// Error, Fatal and ConfigurationError read as "error", and Warning as "warning". Other
        /// severities get no kind word. For example, (Warning, "PS0001", "x") gives "warning
        /// PS0001: x", (Error, null, "x") gives "error: x", and an informational message gives
        /// "PS0001: x".
        /// </summary>
        private static string FormatBody( SeverityType severity, string messageId, string text )
        {
            string kind;

            switch ( severity )
            {
                case SeverityType.Error:
                case SeverityType.Fatal:
                case SeverityType.ConfigurationError:
                    kind = "error";
                    break;

                case SeverityType.Warning:
                    kind = "warning";
                    break;

                default:
                    return messageId == null ? text : messageId + ": " + text;
            }

            return messageId == null ? kind + ": " + text : kind + " " + messageId + ": " + text;
        }

        private void Write( SeverityType severity, string line )
        {
            // Relies on the order of SeverityType: every severity at or above Warning goes to
            // standard error.
            TextWriter writer = severity >= SeverityType.Warning ? Console.Error : Console.Out;
            ConsoleColor? color = severity >= SeverityType.Error ? ConsoleColor.Red
                : severity == SeverityType.Warning ? ConsoleColor.Yellow
                : severity <= SeverityType.Verbose ? ConsoleColor.DarkGray : (ConsoleColor?) null;

            // Severities with no colour, a /nocolor run, or redirected output write the line as
            // is.
            if ( color == null || this.NoColor || Console.IsOutputRedirected )
            {
                writer.WriteLine( line );
                return;
            }

            Console.ForegroundColor = color.Value;
            writer.WriteLine( line );
            // Resets the colour after every line so later output is not tinted.
            Console.ResetColor();
        }

        protected override void Pause()
        {
            Console.WriteLine( "Press a key to continue." );
            // The true argument keeps the pressed key from being echoed.
            Console.ReadKey( true );
        }
    }
}
