using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Construction;
using ProjectCollection = Microsoft.Build.Evaluation.ProjectCollection;
using ProjectProperty = PostSharp.VisualStudio.View.PropertyPages.ProjectProperty;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.View.PropertyPages;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The product's tab of the project properties reads and writes MSBuild properties (PostSharpDisabledMessages,
    // PostSharpHost…) of the configurations the user selected: a configuration-dependent property goes into the
    // property group of each configuration, an independent one into the unconditioned group. The test reads and
    // writes through the storage of the page for the configurations that the IDE hands it.
    public sealed class PropertyStorageTests : IDisposable
    {
        private static readonly ProjectProperty disabledMessages = new ProjectProperty( "PostSharpDisabledMessages" );
        private static readonly ProjectProperty host = new ProjectProperty( "PostSharpHost", configurationIndependent: true );

        private readonly string directory = Path.Combine( Path.GetTempPath(), "props-" + Guid.NewGuid().ToString( "N" ) );
        private readonly Microsoft.Build.Evaluation.Project msBuildProject;

        public PropertyStorageTests()
        {
            Directory.CreateDirectory( this.directory );
            var projectFile = Path.Combine( this.directory, "Shop.csproj" );
            File.WriteAllText( projectFile, @"<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003' ToolsVersion='4.0'>
  <PropertyGroup>
    <AssemblyName>Shop</AssemblyName>
  </PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' "">
    <DebugSymbols>true</DebugSymbols>
  </PropertyGroup>
</Project>" );
            this.msBuildProject = new Microsoft.Build.Evaluation.Project(
                ProjectRootElement.Open( projectFile ),
                new Dictionary<string, string> { ["Configuration"] = "Debug", ["Platform"] = "AnyCPU" },
                null,
                ProjectCollection.GlobalProjectCollection );
        }

        private async Task<IPropertyStorage> OpenPropertyPageAsync( string defaultHost = null )
        {
            var hierarchy = IdeHost.CreateProjectHierarchyWithStorage(
                this.msBuildProject.FullPath,
                "Shop",
                ( property, configuration ) => property == host.Name ? defaultHost : null );

            var solution = new PsSolutionInfo( null );
            var project = await PsProjectInfo.CreateAsync( hierarchy, solution );

            // What PropertyStorage.CreateAsync does with the configurations that the IDE hands the page, after
            // switching to the IDE's main thread (which needs the IDE: its thread helper runs on WPF): the
            // configurations by display name, the project's build-property storage and its model.
            var storage = (PropertyStorage) Activator.CreateInstance( typeof(PropertyStorage), nonPublic: true );
            var configurations = new AdvisableDictionary<string, IVsCfg>();
            foreach ( var name in new[] { "Debug|Any CPU", "Release|Any CPU" } )
            {
                configurations.Add( name, IdeHost.CreateConfiguration( name, hierarchy ) );
            }

            Set( storage, "configurations", configurations );
            Set( storage, "buildStorage", (IVsBuildPropertyStorage) hierarchy );
            Set( storage, "<Project>k__BackingField", project );
            return storage;
        }

        private static void Set( object target, string field, object value )
            => target.GetType().GetField( field, BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( target, value );

        private IEnumerable<string> ValuesInProjectFile( string name )
            => this.msBuildProject.Xml.PropertyGroups
                .SelectMany( g => g.Properties.Where( p => p.Name == name ).Select( p => ( g.Condition ?? "" ).Replace( " ", "" ) + "=" + p.Value ) );

        [Fact]
        public async Task WritesAPropertyIntoEachSelectedConfiguration()
        {
            var storage = await this.OpenPropertyPageAsync();
            Assert.True( storage.HasMultipleConfigurations );
            Assert.Equal( ProjectPropertyStatus.Default, ( await storage.GetPropertyAsync( disabledMessages ) ).Status );

            await storage.SetPropertyAsync( disabledMessages, "PS0131" );

            // The Debug group existed; the Release group is created.
            Assert.Equal(
                new[] { "'$(Configuration)|$(Platform)'=='Debug|AnyCPU'=PS0131", "'$(Configuration)|$(Platform)'=='Release|AnyCPU'=PS0131" },
                this.ValuesInProjectFile( disabledMessages.Name ) );
            var value = await storage.GetPropertyAsync( disabledMessages );
            Assert.Equal( ProjectPropertyStatus.Set, value.Status );
            Assert.Equal( "PS0131", value.Value );

            // Configurations that disagree show no common value.
            this.msBuildProject.Xml.PropertyGroups.Last().Properties.Single().Value = "PS0131;PS0142";
            Assert.Equal( ProjectPropertyStatus.Indeterminate, ( await storage.GetPropertyAsync( disabledMessages ) ).Status );

            // A blank value removes the property from every configuration.
            await storage.SetPropertyAsync( disabledMessages, " " );
            Assert.Empty( this.ValuesInProjectFile( disabledMessages.Name ) );
        }

        [Fact]
        public async Task KeepsAConfigurationIndependentPropertyInTheCommonGroup()
        {
            var storage = await this.OpenPropertyPageAsync( defaultHost: "Native" );

            // Not in the project file: the value the build would use, marked as the default.
            var value = await storage.GetPropertyAsync( host );
            Assert.Equal( ProjectPropertyStatus.Default, value.Status );
            Assert.Equal( "Native", value.Value );

            await storage.SetPropertyAsync( host, "Managed" );
            await storage.SetPropertyAsync( host, "Managed" );

            Assert.Equal( new[] { "=Managed" }, this.ValuesInProjectFile( host.Name ) );
            Assert.Equal( "Managed", ( await storage.GetPropertyAsync( host ) ).Value );
        }

        [Fact]
        public async Task ABlankValueRemovesAConfigurationIndependentProperty()
        {
            var storage = await this.OpenPropertyPageAsync();
            await storage.SetPropertyAsync( host, "Managed" );

            await storage.SetPropertyAsync( host, " " );

            Assert.Empty( this.ValuesInProjectFile( host.Name ) );
        }

        public void Dispose()
        {
            ProjectCollection.GlobalProjectCollection.UnloadProject( this.msBuildProject );
            Directory.Delete( this.directory, true );
        }
    }
}
