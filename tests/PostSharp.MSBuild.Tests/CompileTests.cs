using System.IO;
using Xunit;

namespace PostSharp.MSBuild.Tests
{
    /// <summary>
    /// The step after compilation: an SDK project that imports PostSharp.targets, built with `dotnet build`.
    /// </summary>
    public class CompileTests
    {
        private static MSBuildRunner WriteProject()
        {
            var build = new MSBuildRunner();
            build.Write( "Lib.csproj", $@"<Project Sdk='Microsoft.NET.Sdk'>
  <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
  <Import Project='{MSBuildRunner.TargetsFile}' />
</Project>" );
            build.Write( "C.cs", "public class C { }" );
            return build;
        }

        [Fact]
        public void CompileStepRunsThroughBuildClientToTheHostStart()
        {
            var build = WriteProject();

            // A tools folder with the engine but without the compiler host, which no project builds yet.
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Engine.dll", "" );
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Hosting.CommandLine.deps.json",
                "{\"runtimeTarget\":{\"name\":\".NETCoreApp,Version=v2.1\"},\"targets\":{\".NETCoreApp,Version=v2.1\":{}},\"libraries\":{}}" );

            Assert.NotEqual( 0, build.Run( "build Lib.csproj -p:PostSharpToolsDirectory=tools -p:PostSharpReadyToRunDisabled=True " +
                                           "-p:PostSharpDependencyRestoreDisabled=True -p:PostSharpNoProjectAssetsFile=True" ) );

            var intermediate = build.PathOf( "obj/Debug/net10.0/PostSharp" );
            Assert.True( File.Exists( Path.Combine( intermediate, "Before-PostSharp", "Lib.dll" ) ) );
            Assert.Contains( "<Property Name=\"Language\" Value=\"C#\" />", File.ReadAllText( Path.Combine( intermediate, "postsharp.config" ) ) );
            Assert.Contains( $"error : The application to execute does not exist: '{intermediate}/PostSharp.Compiler.Hosting.CommandLine.dll'", build.Output );
        }

        [Fact]
        public void CompileStepWithoutToolsNamesTheMissingHost()
        {
            var build = WriteProject();

            Assert.NotEqual( 0, build.Run( "build Lib.csproj -p:PostSharpToolsDirectory=tools" ) );

            Assert.Contains( "error : The compiler host PostSharp.Compiler.Hosting.CommandLine.dll was not found", build.Output );
        }
    }
}
