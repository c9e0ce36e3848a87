/*
 * Runs each PostSharp MSBuild task on its own. Every test makes a runner, writes the input files,
 * builds a test.proj whose Test target calls the task, and checks the exit code and the files the
 * target leaves behind. Task outputs are read back by having WriteLinesToFile write properties or
 * item transforms into text files. The final theory checks that bad inputs fail the build with an
 * error naming the input.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostSharp.MSBuild.Tests
{
    /// <summary>
    /// Each self-contained task run from a small project that imports PostSharp.targets.
    /// </summary>
    public class TaskTests
    {
        /// <summary>
        /// The assembly-binding namespace of the config elements that ChangeAppConfig and
        /// CopyBindingRedirects write.
        /// </summary>
        private static readonly XNamespace asm = "urn:schemas-microsoft-com:asm.v1";

        [Fact]
        public void TouchWithDelaySetsTimeAfterReferenceFile()
        {
            var build = new MSBuildRunner();
            var reference = build.Write( "ref.txt", "r" );
            var referenceTime = new DateTime( 2020, 1, 2, 3, 4, 5 );
            File.SetLastWriteTime( reference, referenceTime );

            // Delay is 5000 and the expected time is the reference time plus five seconds, so the
            // delay is in milliseconds and is added to the reference file's time, not to the
            // current time.
            Assert.Equal( 0, build.RunTarget( "<Target Name='Test'><PostSharpTouchWithDelay Files='out.txt' ReferenceFile='ref.txt' Delay='5000' /></Target>" ) );

            Assert.Equal( referenceTime.AddSeconds( 5 ), File.GetLastWriteTime( build.PathOf( "out.txt" ) ) );
        }

        [Fact]
        public void GetDirectoryReturnsParentOfTaskDirectory()
        {
            var build = new MSBuildRunner();

            Assert.Equal( 0, build.RunTarget( @"<Target Name='Test'>
                <PostSharpGetDirectory><Output TaskParameter='Directory' PropertyName='D' /></PostSharpGetDirectory>
                <WriteLinesToFile File='dir.txt' Lines='$(D)' Overwrite='true' /></Target>" ) );

            // Two GetDirectoryName calls drop the file name and then its folder: for example,
            // …/bin/Debug/net8.0/PostSharp.targets gives …/bin/Debug.
            var expected = Path.GetDirectoryName( Path.GetDirectoryName( MSBuildRunner.TargetsFile ) );
            Assert.Equal( expected, File.ReadAllText( build.PathOf( "dir.txt" ) ).Trim() );
        }

        [Fact]
        public void CopyAndMoveWithRetry()
        {
            var build = new MSBuildRunner();
            build.Write( "a.txt", "copied" );
            build.Write( "b.txt", "moved" );
            Directory.CreateDirectory( build.PathOf( "out" ) );

            Assert.Equal( 0, build.RunTarget( @"<Target Name='Test'>
                <PostSharpCopyWithRetry SourceFiles='a.txt' DestinationFolder='out' />
                <PostSharpMoveWithRetry Source='b.txt' Destination='out/b.txt' /></Target>" ) );

            Assert.Equal( "copied", File.ReadAllText( build.PathOf( "out/a.txt" ) ) );
            // Copy leaves a.txt in place, while move removes b.txt.
            Assert.True( File.Exists( build.PathOf( "a.txt" ) ) );
            Assert.Equal( "moved", File.ReadAllText( build.PathOf( "out/b.txt" ) ) );
            Assert.False( File.Exists( build.PathOf( "b.txt" ) ) );
        }

        [Fact]
        public void CopyWithRetryKeepsNewerDestination()
        {
            var build = new MSBuildRunner();
            var source = build.Write( "a.txt", "source" );
            var destination = build.Write( "out/a.txt", "newer" );
            // The destination gets a later write time than the source, so the copy is skipped and
            // newer is kept.
            File.SetLastWriteTime( source, new DateTime( 2020, 1, 1 ) );
            File.SetLastWriteTime( destination, new DateTime( 2021, 1, 1 ) );

            Assert.Equal( 0, build.RunTarget( "<Target Name='Test'><PostSharpCopyWithRetry SourceFiles='a.txt' DestinationFolder='out' /></Target>" ) );

            Assert.Equal( "newer", File.ReadAllText( destination ) );
        }

        [Fact]
        public void ChangeAppConfigAddsBindingRedirect()
        {
            var build = new MSBuildRunner();
            // The config has no runtime section, so the task must add the binding redirect on its
            // own.
            build.Write( "app.config", "<configuration><startup /></configuration>" );

            Assert.Equal( 0, build.RunTarget( "<Target Name='Test'><PostSharpChangeAppConfig ConfigFile='app.config' Version='6.0.0.0' /></Target>" ) );

            // Single requires exactly one assemblyIdentity in the namespace: the task adds one
            // entry named PostSharp, with newVersion equal to Version.
            var identity = XDocument.Load( build.PathOf( "app.config" ) ).Descendants( asm + "assemblyIdentity" ).Single();
            Assert.Equal( "PostSharp", (string) identity.Attribute( "name" ) );
            Assert.Equal( "6.0.0.0", (string) identity.Parent!.Element( asm + "bindingRedirect" )!.Attribute( "newVersion" ) );
        }

        [Fact]
        public void CopyAndLoadBindingRedirects()
        {
            var build = new MSBuildRunner();
            build.Write( "in.config", @"<configuration><runtime><assemblyBinding xmlns='urn:schemas-microsoft-com:asm.v1'>
                <dependentAssembly><assemblyIdentity name='Lib' publicKeyToken='0123456789abcdef' culture='neutral' />
                <bindingRedirect oldVersion='0.0.0.0-2.0.0.0' newVersion='2.0.0.0' /></dependentAssembly>
                </assemblyBinding></runtime></configuration>" );

            Assert.Equal( 0, build.RunTarget( @"<Target Name='Test'>
                <PostSharpCopyBindingRedirects InputFiles='in.config' OutputFile='out.config' />
                <PostSharp30LoadBindingRedirects InputAppConfigFile='out.config'><Output TaskParameter='BindingRedirects' ItemName='R' /></PostSharp30LoadBindingRedirects>
                <WriteLinesToFile File='redirects.txt' Lines=""@(R->'%(Identity)|%(MaxVersion)')"" Overwrite='true' /></Target>" ) );

            // Exactly one dependentAssembly comes out of the copy.
            Assert.Single( XDocument.Load( build.PathOf( "out.config" ) ).Descendants( asm + "dependentAssembly" ) );
            // The item identity joins name, culture and token in that order, and MaxVersion is
            // 2.0.0.0.
            Assert.Equal( "Lib, Culture=neutral, PublicKeyToken=0123456789abcdef|2.0.0.0", File.ReadAllText( build.PathOf( "redirects.txt" ) ).Trim() );
        }

        [Fact]
        public void ParseAssemblyNamesFiltersAndSetsMetadata()
        {
            var build = new MSBuildRunner();

            Assert.Equal( 0, build.RunTarget( @"<ItemGroup>
                <A Include='lib/PostSharp.dll' FusionName='PostSharp, Version=6.10.4.0, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7' />
                <A Include='lib/Other.dll' FusionName='Other, Version=1.0.0.0' /></ItemGroup>
                <Target Name='Test'>
                <PostSharpParseAssemblyNames AssemblyNames='@(A)' FilterFileName='PostSharp' Filter='b13fd38b8f9c99d7'><Output TaskParameter='FilteredAssemblyNames' ItemName='F' /></PostSharpParseAssemblyNames>
                <WriteLinesToFile File='names.txt' Lines=""@(F->'%(Name)|%(Version)|%(MajorVersion)')"" Overwrite='true' /></Target>" ) );

            Assert.Equal( "PostSharp|6.10.4.0|6.10", File.ReadAllText( build.PathOf( "names.txt" ) ).Trim() );
        }

        [Fact]
        public void ParseAssemblyNamesGivesTheFusionNameReadFromTheFile()
        {
            var build = new MSBuildRunner();

            // The test assembly's path carries no FusionName metadata, so the name has to come
            // from reading the file.
            Assert.Equal( 0, build.RunTarget( $@"<Target Name='Test'>
                <PostSharpParseAssemblyNames AssemblyNames='{typeof( TaskTests ).Assembly.Location}' FilterFileName='PostSharp.MSBuild.Tests'><Output TaskParameter='FilteredAssemblyNames' ItemName='F' /></PostSharpParseAssemblyNames>
                <WriteLinesToFile File='names.txt' Lines=""@(F->'%(FusionName)')"" Overwrite='true' /></Target>" ) );

            Assert.StartsWith( "PostSharp.MSBuild.Tests, Version=", File.ReadAllText( build.PathOf( "names.txt" ) ).Trim() );
        }

        [Fact]
        public void ParseProjectAssetsListsPackageAssemblies()
        {
            var build = new MSBuildRunner();
            // Three .. steps from the binaries' folder reach the test project folder, whose obj
            // folder holds this project's own assets file.
            var assetsFile = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "..", "..", "..", "obj", "project.assets.json" ) );

            Assert.Equal( 0, build.RunTarget( $@"<Target Name='Test'>
                <PostSharpParseProjectAssets AssetsFile='{assetsFile}'><Output TaskParameter='OtherReferences' ItemName='R' /></PostSharpParseProjectAssets>
                <WriteLinesToFile File='refs.txt' Lines='@(R)' Overwrite='true' /></Target>" ) );

            var references = File.ReadAllLines( build.PathOf( "refs.txt" ) );
            // At least one listed reference must be xunit.core.dll and exist on disk, so the
            // listed paths point into the package folder.
            Assert.Contains( references, r => Path.GetFileName( r ) == "xunit.core.dll" && File.Exists( r ) );
        }

        [Fact]
        public void ValidateLanguageVersionResolvesLatestWithRoslyn()
        {
            var build = new MSBuildRunner();

            // CurrentVersion latest is above LatestSupportedVersion 7.3, and RoslynTargetsPath is
            // taken from the running MSBuild.
            Assert.Equal( 0, build.RunTarget( @"<Target Name='Test'>
                <PostSharpValidateLanguageVersion Language='CSharp' CurrentVersion='latest' LatestSupportedVersion='7.3' VisualStudioVersion='17.0' RoslynTargetsPath='$(RoslynTargetsPath)'>
                  <Output TaskParameter='EffectiveVersion' PropertyName='V' /></PostSharpValidateLanguageVersion>
                <WriteLinesToFile File='version.txt' Lines='$(V)' Overwrite='true' /></Target>" ) );

            // Latest resolves to 12.0 or more with this Roslyn, and the build still returns 0
            // while reporting that the version exceeds 7.3.
            Assert.True( Version.Parse( File.ReadAllText( build.PathOf( "version.txt" ) ).Trim() ) >= new Version( 12, 0 ) );
            Assert.Contains( "is not supported by PostSharp. The latest supported version is 7.3", build.Output );
        }

        [Fact]
        public void DetectNativeFrameworkVersionFailsOffWindows()
        {
            var build = new MSBuildRunner();

            Assert.NotEqual( 0, build.RunTarget( "<Target Name='Test'><PostSharpDetectNativeFrameworkVersion /></Target>" ) );

            // Off Windows the task fails, and the output carries MSBuild's MSB4181 code.
            Assert.Contains( "MSB4181", build.Output );
        }

        [Theory]
        [InlineData( "<PostSharpCopyWithRetry Source='missing.txt' Destination='out/copy.txt' Timeout='200' />", "missing.txt" )]
        [InlineData( "<PostSharpChangeAppConfig ConfigFile='bad.config' Version='6.0.0.0' />", "Unexpected end of file" )]
        [InlineData( "<PostSharp30LoadBindingRedirects InputAppConfigFile='missing.config' />", "missing.config" )]
        [InlineData( "<PostSharpParseProjectAssets AssetsFile='missing.json' />", "The file 'missing.json' does not exist." )]
        [InlineData( "<PostSharpParseAssemblyNames AssemblyNames='missing.dll' FilterFileName='missing' />", "missing.dll" )]
        [InlineData( "<PostSharpParseAssemblyNames AssemblyNames='@(Bad)' FilterFileName='Bad' />", "Bad, Version=x" )]
        public void HarmlessMistakesFailTheBuild( string task, string expected )
        {
            var build = new MSBuildRunner();
            // bad.config ends right after its opening tag, which produces the Unexpected end of
            // file row.
            build.Write( "bad.config", "<configuration>" );

            // Every row gets the same Bad item, though only the @(Bad) row reads it; its
            // FusionName has a version of x, which cannot be parsed.
            Assert.NotEqual( 0, build.RunTarget( $"<ItemGroup><Bad Include='Bad.dll' FusionName='Bad, Version=x' /></ItemGroup><Target Name='Test'>{task}</Target>" ) );

            Assert.Contains( "error", build.Output );
            // Each row's expected text names the file or value at fault, so the build error points
            // to the input.
            Assert.Contains( expected, build.Output );
        }
    }
}
