/*
 * Tests the managed hosting layer by compiling real programs with the Mono tools and running what
 * comes out. The constructor compiles a small console program into a fresh temporary directory.
 * One test has a compiled host call the domain manager's Start. Another has the application-domain
 * actuator run the build and write packets to an in-memory stream. A third loads a compiled
 * library by name through the runtime assembly locator. Run starts every tool with captured
 * output, and Dispose deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PostSharp.Compiler.Client;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Compiler.Hosting.NetFramework;
using PostSharp.Hosting;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// The managed side of the native host: the application-domain manager's console start, and the pipe server's
    /// application-domain actuator running a request (its messages and end packet written to an endpoint over a stream,
    /// since named pipes are Windows-only).
    /// </summary>
    public class DomainManagerTests : IDisposable
    {
        /// <summary>
        /// The program prints "hello 42" and exits with 5. Both are checked after processing, to
        /// show the built output still behaves like the source.
        /// </summary>
        private const string program = "static class Program { static int Main() { System.Console.WriteLine( \"hello \" + 6 * 7 ); return 5; } }";

        // A stand-in for the native host's start of a console build (no part holds the Windows program).
        private const string nativeHost = "static class NativeHost { static int Main() { return PostSharp.Hosting.PostSharpDomainManager.Current.Start( false ); } }";

        /// <summary>
        /// Each test instance gets its own GUID-named directory, because xUnit builds a new
        /// instance per test.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "psdomain-" + Guid.NewGuid().ToString( "N" ) );

        public DomainManagerTests()
        {
            Directory.CreateDirectory( this.directory );
            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), program );
            Assert.Equal( 0, this.Run( "mcs", "-debug- -out:Program.exe Program.cs", this.directory, out string output ) );
        }

        public void Dispose() => Directory.Delete( this.directory, true );

        private int Run( string fileName, string arguments, string workingDirectory, out string output )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = workingDirectory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Per-user files the tools write under HOME stay inside the temporary directory, which
            // Dispose removes.
            startInfo.EnvironmentVariables["HOME"] = this.directory;

            using ( Process process = Process.Start( startInfo ) )
            {
                // Standard error is read asynchronously while standard output is read to the end.
                // Reading the two one after the other can block once the child fills the pipe
                // nobody is reading.
                var errors = process.StandardError.ReadToEndAsync();
                // The output is all of standard output followed by all of standard error, not
                // interleaved.
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void TheConsoleStartBuildsTheProgramOfTheCommandLine()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The host is written next to PostSharp.Compiler.Hosting.dll, which it references, and
            // the GUID keeps its name unique. The finally block deletes it again.
            string host = "NativeHost-" + Guid.NewGuid().ToString( "N" ) + ".exe";
            File.WriteAllText( Path.Combine( this.directory, "NativeHost.cs" ), nativeHost );

            try
            {
                Assert.Equal( 0, this.Run( "mcs", "-out:\"" + Path.Combine( baseDirectory, host ) + "\" -r:\"" +
                                                  Path.Combine( baseDirectory, "PostSharp.Compiler.Hosting.dll" ) + "\" NativeHost.cs", this.directory, out string compilerOutput ) );

                // The host's exit code is whatever Start( false ) returns. Its arguments name
                // Program.exe and an output path relative to the temporary directory.
                int exitCode = this.Run( "mono", "\"" + Path.Combine( baseDirectory, host ) + "\" Program.exe /P:Output=out/Program.exe", this.directory, out string output );
                // The captured output becomes the failure message, so a failed build shows its
                // log.
                Assert.True( exitCode == 0, output );
                Assert.Contains( "complete -- 0 errors, 0 warnings", output );
            }
            finally
            {
                File.Delete( Path.Combine( baseDirectory, host ) );
            }

            // This runs the processed program from out/ and expects the same exit code 5 and text
            // as the source.
            Assert.Equal( 5, this.Run( "mono", "out/Program.exe", this.directory, out string programOutput ) );
            Assert.Equal( "hello 42", programOutput.Trim() );
        }

        [Fact]
        public void TheActuatorRunsTheRequestInADomainOfItsOwnAndHandsBackItsMessagesAndExitCode()
        {
            // The server's domain, as its host sets it up.
            Assert.NotNull( PostSharp.Hosting.PostSharpDomainManager.Current );

            MemoryStream transport = new MemoryStream();
            PipeServerRequest request = new PipeServerRequest( this.directory, new string[0], new[] { "Program.exe", "/P:Output=" + Path.Combine( this.directory, "out", "Program.exe" ) }, null,
                                                               "test", PipeEndpoint.GetFromStream( transport ) );

            // The stream is read right after this call, so the test relies on Execute having
            // written every packet, ending with the end packet, before it returns.
            new AppDomainActuator().Execute( request );

            // The stream is rewound because writing left the position at its end.
            transport.Position = 0;
            BinaryReader reader = new BinaryReader( transport );
            List<string> messages = new List<string>();
            PipePacket packet;
            // Every packet before the end packet is cast to a message packet, so any other packet
            // type fails the test with an invalid cast.
            while ( !( ( packet = PipePacket.Read( reader ) ) is PipeEndPacket ) )
            {
                messages.Add( ( (PipeMessagePacket) packet ).Message.MessageText );
            }

            // The collected messages become the failure message when the return code is not zero.
            Assert.True( ( (PipeEndPacket) packet ).ReturnCode == 0, string.Join( Environment.NewLine, messages ) );
            Assert.Contains( messages, m => m.Contains( "complete -- 0 errors, 0 warnings" ) );
            // The relative path out/Program.exe resolves against the temporary directory to the
            // same file as the absolute output path given in the request.
            Assert.Equal( 5, this.Run( "mono", "out/Program.exe", this.directory, out string programOutput ) );
        }

        [Fact]
        public void TheNativeFileLoadingServiceLoadsAnAssemblyByNameFromTheFileTheRuntimeLocatorFinds()
        {
            string name = "PsLib" + Guid.NewGuid().ToString( "N" );
            File.WriteAllText( Path.Combine( this.directory, "Lib.cs" ), "namespace Lib { public static class Answer { public static int Get() { return 6 * 7; } } }" );
            Assert.Equal( 0, this.Run( "mcs", "-t:library -out:" + name + ".dll Lib.cs", this.directory, out string compilerOutput ) );

            // A Domain is created only when no default exists. Only that one is disposed
            // afterwards, and an existing default is left alone.
            Domain createdDomain = Domain.Default == null ? new Domain() : null;
            try
            {
                // This lets the locator find the freshly compiled library by its simple name in
                // the temporary directory.
                Domain.Default.RuntimeBindingContext.AssemblyLocator.AddDirectory( this.directory );
                var service = new NativeNetFrameworkAssemblyFileLoadingService( PostSharpDomainManager.Current );

                Assembly assembly = service.LoadAssemblyFromName( AssemblyNameWrapper.GetWrapper( name, BindingContext.RunTime ) );

                Assert.Equal( 42, assembly.GetType( "Lib.Answer" ).GetMethod( "Get" ).Invoke( null, null ) );
                // The location reported is the file the locator found, not a copy elsewhere.
                Assert.Equal( Path.Combine( this.directory, name + ".dll" ), service.GetAssemblyLocation( assembly ) );
            }
            finally
            {
                createdDomain?.Dispose();
            }
        }
    }
}
