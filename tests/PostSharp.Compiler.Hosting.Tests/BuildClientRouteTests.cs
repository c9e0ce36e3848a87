using System.IO;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// The build client's .NET route: a project that imports the MSBuild tasks' targets file is built with
    /// <c>dotnet build</c>, with a tools folder holding the .NET build of the command line; the client starts it with
    /// <c>dotnet exec</c>, and the host's messages come back as build errors.
    /// </summary>
    public class BuildClientRouteTests
    {
        [Fact]
        public void TheBuildClientStartsTheCommandLine()
        {
            using ( HostRunner host = new HostRunner() )
            {
                string hostOutput = Path.Combine( HostRunner.RepositoryRoot, "projects", "PostSharp.Compiler.Hosting.CommandLine", "bin", HostRunner.Configuration, "net8.0" );
                string tools = host.PathOf( Path.Combine( "tools", "netcoreapp2.1" ) );
                Directory.CreateDirectory( tools );
                foreach ( string file in Directory.GetFiles( hostOutput ) )
                    File.Copy( file, Path.Combine( tools, Path.GetFileName( file ) ) );

                string targets = Path.Combine( HostRunner.RepositoryRoot, "projects", "PostSharp.MSBuild", "bin", HostRunner.Configuration, "net8.0", "PostSharp.targets" );
                host.Write( "Lib.csproj", "<Project Sdk='Microsoft.NET.Sdk'><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>" +
                                          "<Import Project='" + targets + "' /></Project>" );
                host.Write( "C.cs", "public class C { }" );

                Assert.NotEqual( 0, host.Start( "dotnet", "build Lib.csproj -nologo -nodeReuse:false -p:PostSharpToolsDirectory=tools " +
                                                          "-p:PostSharpReadyToRunDisabled=True -p:PostSharpDependencyRestoreDisabled=True -p:PostSharpNoProjectAssetsFile=True" ) );

                string input = host.PathOf( Path.Combine( "obj", "Debug", "net10.0", "PostSharp", "Before-PostSharp", "Lib.dll" ) );
                Assert.Contains( input + " : error ProjectLoad: Cannot load the assembly \"" + input + "\"", host.Output );
            }
        }
    }
}
