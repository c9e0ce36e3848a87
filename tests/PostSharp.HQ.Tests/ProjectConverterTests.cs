/*
 * Builds a minimal MSBuild project in a temporary folder that references two older aspect
 * assemblies plus System, runs the project converter on it and checks the rewritten XML. Convert
 * gives the converter a root folder beside the project's App folder, along with a map file that
 * places the old assembly at a lib path inside that root. With remove set, the same helper undoes
 * a conversion. Elements reloads the project from disk on every call, so each check sees what the
 * converter saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PostSharp.HQ.Convert;
using Xunit;

namespace PostSharp.HQ.Tests
{
    public class ProjectConverterTests : IDisposable
    {
        /// <summary>
        /// Every element lookup must use this namespace, because the project file declares it as
        /// the default namespace.
        /// </summary>
        private static readonly XNamespace msbuild = "http://schemas.microsoft.com/developer/msbuild/2003";

        private readonly string root = Path.Combine( Path.GetTempPath(), "hq-" + Guid.NewGuid().ToString( "N" ) );

        private readonly string project;

        public ProjectConverterTests()
        {
            Directory.CreateDirectory( Path.Combine( this.root, "PostSharp" ) );
            Directory.CreateDirectory( Path.Combine( this.root, "App" ) );
            this.project = Path.Combine( this.root, "App", "App.csproj" );
            new XDocument(
                new XElement( msbuild + "Project",
                              new XElement( msbuild + "ItemGroup",
                                            new XElement( msbuild + "Reference", new XAttribute( "Include", "PostSharp.Laos, Version=1.5.0.0, Culture=neutral" ) ),
                                            new XElement( msbuild + "Reference", new XAttribute( "Include", "PostSharp.Laos.Weaver" ) ),
                                            new XElement( msbuild + "Reference", new XAttribute( "Include", "System" ) ) ),
                              new XElement( msbuild + "Import", new XAttribute( "Project", "$(MSBuildToolsPath)\\Microsoft.CSharp.targets" ) ) ) )
                .Save( this.project );
        }

        public void Dispose() => Directory.Delete( this.root, true );

        // As the program's Convert( project, map, remove ): the PostSharp folder is the parent of the program's folder.
        // The map places the assemblies (the built-in locations are Windows paths, which Mono does not split).
        private bool Convert( bool remove )
        {
            string map = Path.Combine( this.root, "map.txt" );
            // One mapping line: the source location, a colon, then the location relative to the
            // converter's root folder. The test later expects the hint path to be this location
            // seen from the App folder.
            File.WriteAllText( map, "Reference Assemblies\\.NET Framework 2.0\\PostSharp.Laos.dll: lib/PostSharp.Laos.dll\n" );

            var converter = new ProjectConverter( Path.Combine( this.root, "PostSharp" ), TextWriter.Null );
            converter.Map( map );
            // Returns whether the project was changed: true on the first conversion, false when
            // run again on a project that is already converted.
            return converter.ProcessProject( this.project, true, remove );
        }

        private XElement[] Elements( string name ) => XDocument.Load( this.project ).Descendants( msbuild + name ).ToArray();

        [Fact]
        public void ConvertPointsTheReferencesAtTheNewLineAndImportsItsTargets()
        {
            Assert.True( this.Convert( false ) );

            XElement laos = this.Elements( "Reference" ).Single( r => ( (string) r.Attribute( "Include" ) ).StartsWith( "PostSharp.Laos" ) );
            Assert.Equal( "PostSharp.Laos, Version=2.1.0.0, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7, processorArchitecture=MSIL", (string) laos.Attribute( "Include" ) );
            Assert.Equal( "../PostSharp/lib/PostSharp.Laos.dll", laos.Element( msbuild + "HintPath" ).Value );
            // Skip(1) drops the rewritten first reference; the second old reference has been
            // removed, which leaves only System.
            Assert.Equal( new[] { "System" }, this.Elements( "Reference" ).Skip( 1 ).Select( r => (string) r.Attribute( "Include" ) ) );
            Assert.Contains( this.Elements( "Import" ), i => (string) i.Attribute( "Project" ) == "../PostSharp/PostSharp.targets" );
            Assert.Equal( "True", this.Elements( "DontImportPostSharp" ).Single().Value );
            // The first change keeps a backup beside the project with a .bak suffix.
            Assert.True( File.Exists( this.project + ".bak" ) );

            // A converted project has nothing left to change.
            Assert.False( this.Convert( false ) );
        }

        [Fact]
        public void RemoveTakesOutTheReferencesTheImportAndTheProperty()
        {
            this.Convert( false );

            Assert.True( this.Convert( true ) );

            Assert.Equal( new[] { "System" }, this.Elements( "Reference" ).Select( r => (string) r.Attribute( "Include" ) ) );
            Assert.DoesNotContain( this.Elements( "Import" ), i => ( (string) i.Attribute( "Project" ) ).EndsWith( "PostSharp.targets" ) );
            Assert.Empty( this.Elements( "DontImportPostSharp" ) );
            // The plain .bak name is already taken by the first conversion, so the backup from the
            // second change is numbered .1.bak.
            Assert.True( File.Exists( this.project + ".1.bak" ) );
        }
    }
}
