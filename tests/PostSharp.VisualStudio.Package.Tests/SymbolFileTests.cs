using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.ResolvedAssemblyReferences;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The weaver writes, next to the assembly, a symbol file telling which aspects it applied where. The extension
    // finds it from the project's TargetPath, loads it in its parser actor and answers, for a declaration of the
    // editor, the aspects and advices that enhance it (markers, tooltips, Aspect Explorer). The tests drive the
    // project-target watcher as the solution watcher does on a refresh, on a C# project loaded in the IDE's MSBuild
    // project collection.
    public sealed class SymbolFileTests : IDisposable
    {
        private const string Place = "M:Shop.OrderService::Place(System.Int32)";

        private const string Symbols = @"<Symbols xmlns='http://schemas.postsharp.org/2.0/symbols' SchemaVersion='1' LinesOfCode='120' PostSharpLinesOfCode='14' EnhancedTypesCount='1'>
  <Class Class='#1=T:Shop.LogAttribute'>
    <Instance Declaration='#2=" + Place + @"' Token='1'>
      <Target Target='#2' LinesAvoided='3'>
        <JoinPoint Advising='M:Shop.LogAttribute::OnEntry(PostSharp.Aspects.MethodExecutionArgs)' Semantic='OnEntry' Description='Logs the call' LinesAvoided='2' />
      </Target>
    </Instance>
  </Class>
  <Annotation Target='T:Shop.OrderService' Class='#1' Description='Audited' LinesAvoided='1' />
</Symbols>";

        private readonly string directory = Path.Combine( Path.GetTempPath(), "pssym-" + Guid.NewGuid().ToString( "N" ) );
        private readonly Microsoft.Build.Evaluation.Project msBuildProject;
        private readonly string symbolFile;
        private readonly List<PsProjectTargetInfo> targets = new List<PsProjectTargetInfo>();

        public SymbolFileTests()
        {
            Directory.CreateDirectory( Path.Combine( this.directory, "bin" ) );
            var projectFile = Path.Combine( this.directory, "Shop.csproj" );
            File.WriteAllText( projectFile, @"<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003' ToolsVersion='4.0'>
  <PropertyGroup>
    <AssemblyName>Shop</AssemblyName>
    <TargetFrameworkMoniker>.NETFramework,Version=v4.8</TargetFrameworkMoniker>
    <TargetPath>bin\Shop.dll</TargetPath>
    <PostSharp30Imported>True</PostSharp30Imported>
  </PropertyGroup>
</Project>" );

            // The IDE keeps the projects of the solution loaded, for the active configuration.
            this.msBuildProject = new Microsoft.Build.Evaluation.Project(
                ProjectRootElement.Open( projectFile ),
                new Dictionary<string, string> { ["Configuration"] = "Debug", ["Platform"] = "AnyCPU" },
                null,
                ProjectCollection.GlobalProjectCollection );

            this.symbolFile = Path.Combine( this.directory, "bin", "Shop.pssym" );
        }

        private async Task<PsProjectTargetInfo> OpenProjectAsync( PsSolutionInfo solution )
        {
            var hierarchy = IdeHost.CreateProjectHierarchy( this.msBuildProject.FullPath, "Shop" );
            var project = await PsProjectInfo.CreateAsync( hierarchy, solution );
            solution.Projects.Add( project );

            var target = await PsProjectTargetInfo.CreateAsync( project, new SolutionParserActor(), new IdeHost.Workspace(), null );
            project.Targets.Add( target );
            solution.ProjectTargets.Add( target );
            this.targets.Add( target );
            return target;
        }

        private static async Task RefreshAsync( PsSolutionInfo solution )
        {
            // The steps of the solution watcher's refresh.
            foreach ( var target in solution.ProjectTargets )
            {
                target.Watcher.RefreshSymbolPaths();
            }

            await ReferencesCache.RefreshAllAssemblyReferencesImplAsync( solution.ProjectTargets );

            foreach ( var target in solution.ProjectTargets )
            {
                await target.Watcher.ScheduleLoadAsync();
            }
        }

        [Fact]
        public async Task LoadsTheAspectsOfTheBuiltAssembly()
        {
            File.WriteAllText( this.symbolFile, Symbols );
            var solution = new PsSolutionInfo( null );
            var target = await this.OpenProjectAsync( solution );

            await RefreshAsync( solution );

            Assert.Equal( 120, target.AspectInfo.ManualLinesOfCode );
            Assert.Equal( 14, target.AspectInfo.PostSharpLinesOfCode );

            var aspect = Assert.Single( solution.Aspects );
            Assert.Equal( "Shop.LogAttribute", aspect.AspectDeclaration.FullName );
            var instance = Assert.Single( aspect.Instances );
            var aspectTarget = Assert.Single( instance.Targets );
            var method = aspectTarget.TargetDeclaration;
            var joinPoint = Assert.Single( aspectTarget.JoinPoints );
            Assert.Equal( "OnEntry", joinPoint.Semantic );
            Assert.Same( aspect, Assert.Single( solution.Advices ).Aspects.Single() );

            // What the editor asks for the method: the aspect applied to it and the advice that transforms it.
            var references = solution.FindAspectReferences( target.Id, method.FullName );
            Assert.Equal( 2, references.Count );
            Assert.Contains( aspectTarget, references );
            Assert.Contains( joinPoint, references );

            // Lines of code avoided add up to the enclosing declarations (3 + 2 on the method, + 1 of the annotation
            // on its type).
            Assert.Equal( 5, method.TotalLinesOfCodeAvoided );
            Assert.Equal( 6, method.Parent.TotalLinesOfCodeAvoided );
            Assert.Single( solution.FindAspectReferences( target.Id, method.Parent.FullName ) );
        }

        [Fact]
        public async Task MetricsCountTheLinesAvoidedLessTheAspectsOwn()
        {
            // The metrics window's row of a project: lines avoided in the assembly, less the lines of the aspects.
            File.WriteAllText( this.symbolFile, Symbols.Replace( "PostSharpLinesOfCode='14'", "PostSharpLinesOfCode='2'" ) );
            var solution = new PsSolutionInfo( null );
            var target = await this.OpenProjectAsync( solution );

            await RefreshAsync( solution );

            var row = new PostSharp.VisualStudio.View.Metrics.ProjectViewModel( target );
            Assert.Equal( 4d, row.LinesOfCodeAvoided );
            Assert.Equal( 120d, row.TotalLinesOfCode );
            Assert.Equal( 4d / 124d, row.LinesOfCodeSavedRatio );
        }

        [Fact]
        public async Task ReloadsWhenTheWeaverRewritesTheFile()
        {
            File.WriteAllText( this.symbolFile, Symbols );
            var solution = new PsSolutionInfo( null );
            var target = await this.OpenProjectAsync( solution );
            await RefreshAsync( solution );
            var method = solution.Aspects.Single().Instances.Single().Targets.Single().TargetDeclaration;

            // Unchanged file: nothing is read again.
            var loaded = target.AspectInfo;
            await RefreshAsync( solution );
            Assert.Same( loaded, target.AspectInfo );

            // The next build removed the aspect: its references go away with the old symbols.
            File.WriteAllText( this.symbolFile, "<Symbols xmlns='http://schemas.postsharp.org/2.0/symbols' LinesOfCode='121' />" );
            File.SetLastWriteTime( this.symbolFile, DateTime.Now.AddSeconds( 5 ) );
            await RefreshAsync( solution );

            Assert.NotSame( loaded, target.AspectInfo );
            Assert.Equal( 121, target.AspectInfo.ManualLinesOfCode );
            Assert.Empty( solution.Aspects );
            Assert.Empty( solution.FindAspectReferences( target.Id, method.FullName ) );
        }

        // The Aspect Explorer's tree of the loaded aspects while the IDE's Roslyn workspace has no project of their
        // assembly: the language service's default adapter, C#, names the members.
        [Fact]
        public async Task AspectExplorerNamesMembersInCSharpWhenTheWorkspaceHasNoProject()
        {
            File.WriteAllText( this.symbolFile, Symbols );
            var solution = new PsSolutionInfo( null );
            await this.OpenProjectAsync( solution );
            await RefreshAsync( solution );

            // The IDE's workspace, which the service's initialization takes from the IDE's component model.
            var languageService = new Services.Language.RoslynLanguageService();
            typeof(Services.Language.RoslynLanguageService).GetProperty( "workspace", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( languageService, new IdeHost.Workspace() );
            var builder = new VisualStudio.View.AspectExplorer.CodeTreeViewModelBuilder( solution, languageService, Services.Configuration.CodeGrouping.NamespaceType, Services.Configuration.CodeSortOrder.Alphabetically );
            var (root, _) = await builder.PopulateAffectedDeclarationsAsync( solution.Aspects.ToList(), null, 100, default );

            var type = Assert.Single( Assert.Single( root.Children ).Children );
            Assert.EndsWith( "Place(int)", Assert.Single( type.Children ).Name );
        }

        // The enhanced declarations that the parsing service gives for an open C# document of the loaded project.
        private async Task<ICollection<Model.Code.EnhancedCodeElement>> GetEnhancedCodeElementsAsync( string code )
        {
            File.WriteAllText( this.symbolFile, Symbols );
            var solution = new PsSolutionInfo( null );
            var target = await this.OpenProjectAsync( solution );
            await RefreshAsync( solution );
            target.Project.ActiveSharedProjectId = target.Project.Id;
            target.Project.ActiveMultiTargetingTargetId = target.Id;

            var sourceFile = Path.Combine( this.directory, "OrderService.cs" );
            var workspace = new IdeHost.Workspace();
            workspace.AddProject( this.msBuildProject.FullPath, sourceFile, code );
            var workspaceService = HostObject<Services.IWorkspaceService>.Create( call => call.MethodName == "get_Solution" ? solution : null );
            var parser = new Services.Language.RoslynCodeParsingService( workspaceService, workspace );

            return await parser.GetEnhancedCodeElementsAsync( new IdeHost.OpenDocument( IdeHost.CreateTextBuffer( code ), target.Project, sourceFile ), default );
        }

        // The markers and tooltips of an open C# document: the parsing service gives its enhanced declarations, each
        // with the range of its name in the editor's buffer (the marker's span) and the aspects that enhance it.
        [Fact]
        public async Task FindsTheEnhancedDeclarationsOfAnOpenDocument()
        {
            const string code = "namespace Shop\n{\n    public class OrderService\n    {\n        public void Place( int quantity ) { }\n        public void Cancel() { }\n    }\n}\n";
            var elements = await this.GetEnhancedCodeElementsAsync( code );

            var lines = code.Split( '\n' );
            Assert.Equal( new[] { "OrderService", "Place" },
                          elements.Select( e => lines[e.TextBufferRange.Line - 1].Substring( e.TextBufferRange.StartColumn - 1, e.TextBufferRange.EndColumn - e.TextBufferRange.StartColumn ) )
                                  .OrderBy( n => n.Length ).Reverse() );
            var place = elements.Single( e => e.Declaration.Kind == Model.Code.DeclarationKind.Method );
            Assert.Equal( 2, place.Aspects.Count );
            Assert.Equal( 5, place.Declaration.TotalLinesOfCodeAvoided );
        }

        // The tooltip of an enhanced method: the content the quick-info source shows, as the IDE's editor asks it of
        // the content provider, read as text (title, then each aspect's line and its advice's description).
        [Fact]
        public async Task TooltipListsTheAspectsOfAMethod()
        {
            const string code = "namespace Shop\n{\n    public class OrderService\n    {\n        public void Place( int quantity ) { }\n    }\n}\n";
            var elements = await this.GetEnhancedCodeElementsAsync( code );
            var place = elements.Single( e => e.Declaration.Kind == Model.Code.DeclarationKind.Method );

            var provider = new Services.QuickInfo.QuickInfoContentProvider(
                HostObject<Services.Language.IGoToDeclarationService>.Create( call => true ),
                HostObject<Services.Language.ILanguageService>.Create( call => Services.Language.CSharp.CSharpLanguageAdapter.Instance ),
                HostObject<Services.Configuration.IEditorOptions>.Create( call => true ),
                HostObject<Microsoft.VisualStudio.Shell.Interop.IVsUIShell2>.Create( call =>
                {
                    call.Out[1] = 0u;
                    return 0;
                } ),
                null );
            var content = await provider.GetQuickInfoContentAsync( place, () => { }, true, default );

            Assert.Equal( new[]
                          {
                              "You saved 5 lines of code on this method thanks to PostSharp:",
                              "LogAttribute.OnEntry(MethodExecutionArgs) aspect (provided by the Log aspect) enhances the method (saving 3 lines of code).",
                              "Logs the call (saving 2 lines of code).",
                          },
                          content.SelectMany( TextOf ) );
        }

        private static IEnumerable<string> TextOf( object element )
        {
            switch ( element )
            {
                case System.Windows.Controls.Panel panel:
                    return panel.Children.Cast<object>().SelectMany( TextOf );
                case System.Windows.Controls.TextBlock textBlock:
                    return new[] { textBlock.Text ?? string.Concat( textBlock.Inlines.Select( InlineText ) ) };
                default:
                    return Enumerable.Empty<string>();
            }
        }

        private static string InlineText( System.Windows.Documents.Inline inline )
            => inline is System.Windows.Documents.Span span ? string.Concat( span.Inlines.Select( InlineText ) ) : ((System.Windows.Documents.Run) inline).Text;

        public void Dispose()
        {
            this.targets.ForEach( t => t.Watcher.Dispose() );
            ProjectCollection.GlobalProjectCollection.UnloadProject( this.msBuildProject );
            Directory.Delete( this.directory, true );
        }
    }
}
