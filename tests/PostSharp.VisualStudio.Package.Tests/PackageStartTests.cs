/*
 * Points ProgramData at a new temporary folder and runs the package's private RegisterNuGetSource
 * on an object built without a constructor. It then loads the written file with NuGet's own
 * settings loader and expects a packageSources section. The variable is restored and the folder
 * deleted in finally, pass or fail.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The package's start writes the machine-wide NuGet configuration file from its resources, unless one is there.
    public sealed class PackageStartTests
    {
        [Fact]
        public void StartWritesNuGetSourceFileThatNuGetReads()
        {
            // A fresh folder, so the step finds no existing file.
            var programData = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) );
            var previous = Environment.GetEnvironmentVariable( "ProgramData" );
            Environment.SetEnvironmentVariable( "ProgramData", programData );

            try
            {
                // The step uses nothing of the IDE: no package needs to be sited.
                var package = FormatterServices.GetUninitializedObject( typeof(PostSharpPackage) );
                // Called by reflection because the method is non-public; it takes no arguments.
                typeof(PostSharpPackage).GetMethod( "RegisterNuGetSource", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( package, null );

                var configDirectory = Path.Combine( programData, "NuGet", "Config" );
                // NuGet's loader checks that the written XML is a settings file it accepts.
                var settings = NuGet.Configuration.Settings.LoadSpecificSettings( configDirectory, "nuget-postsharp.config" );
                Assert.NotNull( settings.GetSection( "packageSources" ) );
            }
            finally
            {
                Environment.SetEnvironmentVariable( "ProgramData", previous );

                if ( Directory.Exists( programData ) )
                {
                    Directory.Delete( programData, true );
                }
            }
        }
    }
}
