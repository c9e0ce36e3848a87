using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The light bulb and the analyzer of the extension ask, for a declaration of the C# editor, which quick actions
    // (aspects to add) apply: the context factory wraps the declaration's Roslyn symbol, the provider takes the rules
    // of its multicast target, and the filter evaluator checks each rule's filters on the symbol. Choosing an action
    // adds its custom attribute to the declaration through the language adapter's rewriter. No part holds the rules
    // of the product's catalogue with their targets and actions, so the test gives one, as the catalogue's rules are
    // written: a contract on locations of reference type.
    public sealed class QuickActionTests
    {
        private const string Code = @"namespace PostSharp.Patterns.Contracts
{
    public sealed class NotNullAttribute : System.Attribute { }
}

namespace PostSharp.Patterns.Threading
{
    public sealed class ReaderWriterSynchronizedAttribute : System.Attribute { }
}

namespace PostSharp.Patterns.Model
{
    public sealed class DisposableAttribute : System.Attribute { }
    public sealed class ChildAttribute : System.Attribute { }
}

namespace System.Windows
{
    public class DependencyObject { }
}

namespace Shop
{
    public class Gauge : System.Windows.DependencyObject
    {
        public double Level { get; set; }
    }

    [PostSharp.Patterns.Threading.ReaderWriterSynchronized]
    public class Account
    {
        public void Deposit( int amount ) { }
    }

    public class Order
    {
        public string Customer { get; set; }
        public int Quantity { get; set; }
        [PostSharp.Patterns.Contracts.NotNull] public string Note { get; set; }
        public void Ship( string address ) { }
        public decimal Total() { return 0; }
        public void Cancel() { }
    }

    internal class Ledger { }

    [PostSharp.Patterns.Model.Disposable]
    public class Crate
    {
        [PostSharp.Patterns.Model.Child] public System.Collections.Generic.List<Order> Orders { get; set; }
        [PostSharp.Patterns.Model.Child] public Order Last { get; set; }
        [PostSharp.Patterns.Model.Child] private System.Collections.Generic.List<Order> pending;
        public System.Collections.Generic.List<Order> Pending { get { if ( pending == null ) pending = new System.Collections.Generic.List<Order>(); return pending; } }
    }

    [PostSharp.Patterns.Contracts.NotNull]
    public class Invoice
    {
        public string Number { get; set; }
    }
}
";

        private sealed class NotNullRule : CustomAttributeQuickActionRule
        {
            public NotNullRule()
                : base( null, MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter, MulticastAttributes.All,
                        DependencySpec.CommonPatternsPackage )
            {
                this.AddFilter( new ReferenceTypeLocationFilter() );
                this.AddAction( new NotNullAction( this ) );
            }
        }

        private sealed class NotNullAction : CustomAttributeQuickAction
        {
            public NotNullAction( QuickActionRule rule ) : base( rule, "Require a non-null value", "PostSharp.Patterns.Contracts.NotNullAttribute" )
            {
            }
        }

        private readonly AdhocWorkspace workspace = new AdhocWorkspace();
        private readonly Document document;
        private readonly RoslynQuickActionFilterEvaluator evaluator = new RoslynQuickActionFilterEvaluator();
        private readonly QuickActionProvider provider;

        public QuickActionTests()
        {
            const string projectPath = @"C:\Shop\Shop.csproj";
            var project = this.workspace.AddProject( ProjectInfo.Create( ProjectId.CreateNewId(), VersionStamp.Create(), "Shop", "Shop", LanguageNames.CSharp,
                                                                         filePath: projectPath,
                                                                         metadataReferences: new[] { MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) } ) );
            this.document = this.workspace.AddDocument( project.Id, "Order.cs", SourceText.From( Code ) );
            this.provider = new QuickActionProvider( new IQuickActionRule[] { new NotNullRule() }, this.evaluator, default );
        }

        private async Task<(RoslynContext Context, List<IQuickAction> Actions)> GetActionsAsync<TSyntax>( string name, QuickActionProvider provider = null )
            where TSyntax : SyntaxNode
        {
            var solution = new PsSolutionInfo( null );
            var project = await PsProjectInfo.CreateAsync( IdeHost.CreateProjectHierarchy( this.document.Project.FilePath, "Shop" ), solution );
            solution.Projects.Add( project );

            var root = await this.document.GetSyntaxRootAsync();
            var semanticModel = await this.document.GetSemanticModelAsync();
            var node = root.DescendantNodes().OfType<TSyntax>().Single( n => semanticModel.GetDeclaredSymbol( n )?.Name == name );
            var symbol = semanticModel.GetDeclaredSymbol( node );

            using ( var cache = new QuickActionEvaluationCache( nameof(QuickActionTests) ) )
            {
                var context = new RoslynContextFactory().CreateContext( symbol, node, semanticModel, this.document, project, cache );
                return (context, await ( provider ?? this.provider ).GetActionsAsync( this.evaluator, context, null, CancellationToken.None ));
            }
        }

        [Fact]
        public async Task OffersTheActionAndAddsItsAttribute()
        {
            var (context, actions) = await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer" );

            var action = (CustomAttributeQuickAction) Assert.Single( actions );
            Assert.Equal( "Require a non-null value", action.Caption );

            // The step that the chosen action queues: its attribute, by its short name, with a using of its namespace,
            // added by the language adapter's rewriter.
            var instance = new CustomAttributeQuickActionInstance( action, context );
            var description = new AttributeDescription( instance.AttributeShortName, ImmutableDictionary<string, string>.Empty, ImmutableList<string>.Empty,
                                                        instance.GetImports().ToImmutableList(), null );
            var rewriter = (IRoslynCodeEnhancer) await context.LanguageAdapter.GetRewriterAsync(
                new AddCustomAttributeSpec( context.CodeElement.FullName, description, context.CodeElement ), CancellationToken.None );
            var solution = await rewriter.RewriteAsync( this.workspace.CurrentSolution, CancellationToken.None );

            var text = ( await solution.GetDocument( this.document.Id ).GetTextAsync() ).ToString();
            Assert.Contains( "using PostSharp.Patterns.Contracts;", text );
            Assert.Matches( @"\[NotNull\]\s*public string Customer", text );
        }

        // The rule's targets and filters: a location of reference type, without the attribute on it or on its type.
        [Theory]
        [InlineData( "Quantity" )] // value type
        [InlineData( "Note" )] // has the attribute
        [InlineData( "Number" )] // its type has the attribute, which multicasts to it
        public async Task DoesNotOfferTheActionWhereAFilterFails( string property )
        {
            var (_, actions) = await this.GetActionsAsync<PropertyDeclarationSyntax>( property );

            Assert.Empty( actions );
        }

        [Fact]
        public async Task OffersTheActionOnParametersButNotOnTypes()
        {
            Assert.Single( ( await this.GetActionsAsync<ParameterSyntax>( "address" ) ).Actions );
            Assert.Empty( ( await this.GetActionsAsync<ClassDeclarationSyntax>( "Order" ) ).Actions );
        }

        // The evaluation cache keys its results by filter: filters on the same names given in another order are equal,
        // so they hash alike.
        [Fact]
        public void FiltersOnTheSameNamesInAnotherOrderHashAlike()
        {
            Assert.Equal( new BaseTypeFilter( "A", "B" ).GetHashCode(), new BaseTypeFilter( "B", "A" ).GetHashCode() );
            Assert.Equal( new CustomAttributeFilter( "A", "B" ).GetHashCode(), new CustomAttributeFilter( "B", "A" ).GetHashCode() );
            Assert.Equal( new LocationTypeFilter( "A", "B" ).GetHashCode(), new LocationTypeFilter( "B", "A" ).GetHashCode() );
        }

        // The product's catalogue: the number contracts are offered on a numeric location, not on a string one.
        [Fact]
        public async Task CatalogueOffersTheNumberContractsOnNumbersOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Domain.NumberContractQuickActionDiagnosticActionRule() },
                                                     this.evaluator, default );

            var actions = ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Quantity", catalogue ) ).Actions;
            Assert.Equal( new[] { "LessThan", "StrictlyLessThan", "GreaterThan", "StrictlyGreaterThan", "Range", "Positive", "StrictlyPositive", "Negative", "StrictlyNegative" }
                              .Select( n => "PostSharp.Patterns.Contracts." + n + "Attribute" ),
                          actions.Cast<CustomAttributeQuickAction>().Select( a => a.AttributeFullName ) );
            Assert.Empty( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer", catalogue ) ).Actions );
        }

        // The lock rule (THR016): its three lock attributes on a method of a reader-writer synchronized class, none on
        // a method of another class.
        [Fact]
        public async Task CatalogueOffersLocksOnMethodsOfSynchronizedClassesOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Threading.LockActionDiagnosticActionRule() },
                                                     this.evaluator, default );

            var actions = ( await this.GetActionsAsync<MethodDeclarationSyntax>( "Deposit", catalogue ) ).Actions;
            Assert.Equal( new[] { "Acquire a reader lock", "Acquire a writer lock", "Acquire an upgradeable reader lock" }, actions.Select( a => a.Caption ) );
            Assert.Empty( ( await this.GetActionsAsync<MethodDeclarationSyntax>( "Ship", catalogue ) ).Actions );
        }

        // Caching: offered on a method that returns a value, not on a void one.
        [Fact]
        public async Task CatalogueOffersCachingOnMethodsThatReturnAValue()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Caching.CacheActionDiagnosticActionRule() },
                                                     this.evaluator, default );

            var action = (CustomAttributeQuickAction) Assert.Single( ( await this.GetActionsAsync<MethodDeclarationSyntax>( "Total", catalogue ) ).Actions );
            Assert.Equal( "PostSharp.Patterns.Caching.CacheAttribute", action.AttributeFullName );
            Assert.Empty( ( await this.GetActionsAsync<MethodDeclarationSyntax>( "Ship", catalogue ) ).Actions );
        }

        // Architecture (095's rules on 034's base, which adds the actions its rules populate): the internal constraint
        // on a public class, not on an internal one.
        [Fact]
        public async Task CatalogueOffersTheInternalConstraintOnPublicTypesOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Architecture.InternalConstraintActionDiagnostic() },
                                                     this.evaluator, default );

            var action = (CustomAttributeQuickAction) Assert.Single( ( await this.GetActionsAsync<ClassDeclarationSyntax>( "Order", catalogue ) ).Actions );
            Assert.Equal( "PostSharp.Constraints.InternalAttribute", action.AttributeFullName );
            Assert.Empty( ( await this.GetActionsAsync<ClassDeclarationSyntax>( "Ledger", catalogue ) ).Actions );
        }

        // Logging (034's rule, 068's targets): offered on a method, not on a property; its instance writes [Log], or
        // [LogException] when the dialog's profile is "Exceptions".
        [Fact]
        public async Task CatalogueOffersLoggingOnMethodsWithTheProfilesAttribute()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Diagnostics.LogActionDiagnosticActionRule() },
                                                     this.evaluator, default );

            var (context, actions) = await this.GetActionsAsync<MethodDeclarationSyntax>( "Ship", catalogue );
            var action = Assert.Single( actions );
            Assert.Equal( "Add logging", action.Caption );
            Assert.Empty( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer", catalogue ) ).Actions );

            var instance = (Services.QuickAction.Actions.Diagnostics.LogActionInstance) await action.CreateInstanceAsync( context, CancellationToken.None );
            Assert.Equal( "Log", instance.AttributeShortName );
            Assert.Contains( "PostSharp.Extensibility", instance.GetImports() );

            instance.State.SelectedProfile = new Services.QuickAction.Actions.Diagnostics.LogProfileModel { ProfileName = "Exceptions" };
            Assert.Equal( "LogException", instance.AttributeShortName );
        }

        // The "add architecture constraint" group (034's rule, 068's caption): on a public class its dialog offers the
        // constraints that apply there; on an internal class, where none applies, it has no instance.
        [Fact]
        public async Task CatalogueGroupsTheArchitectureConstraintsThatApply()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[]
                                                     {
                                                         new Services.QuickAction.Actions.Architecture.InternalConstraintActionDiagnostic(),
                                                         new Services.QuickAction.Actions.Architecture.AddConstraintActionDiagnosticActionRule( this.evaluator )
                                                     },
                                                     this.evaluator, default );

            var (context, actions) = await this.GetActionsAsync<ClassDeclarationSyntax>( "Order", catalogue );
            var group = Assert.Single( actions, a => a.IsGroup );
            Assert.Equal( "Add architecture constraint", group.Caption );
            var instance = (SelectActionActionInstance) await group.CreateInstanceAsync( context, CancellationToken.None );
            var constraint = (CustomAttributeQuickAction) Assert.Single( instance.Children ).QuickAction;
            Assert.Equal( "PostSharp.Constraints.InternalAttribute", constraint.AttributeFullName );

            var (ledger, ledgerActions) = await this.GetActionsAsync<ClassDeclarationSyntax>( "Ledger", catalogue );
            Assert.Null( await Assert.Single( ledgerActions ).CreateInstanceAsync( ledger, CancellationToken.None ) );
        }

        // The required contract (095's action, ported to the asynchronous instances): on a string, its instance says
        // that whitespace is refused too; none on a value type.
        [Fact]
        public async Task CatalogueOffersTheRequiredContractWithTheStringCaption()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Domain.RequiredContractQuickActionDiagnosticActionRule() },
                                                     this.evaluator, default );

            var (context, actions) = await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer", catalogue );
            var required = actions.Cast<CustomAttributeQuickAction>().Single( a => a.AttributeShortName == "Required" );
            Assert.Equal( "Require a non-null and non-whitespace value", ( await required.CreateInstanceAsync( context, CancellationToken.None ) ).Caption );
            Assert.Empty( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Quantity", catalogue ) ).Actions );
        }

        // XAML: the dependency property on a property of a DependencyObject (its declaring type's base type), none on a
        // property of another class.
        [Fact]
        public async Task CatalogueOffersDependencyPropertiesOnDependencyObjectsOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Xaml.DependencyPropertyDiagnosticActionRule() },
                                                     this.evaluator, default );

            var action = (CustomAttributeQuickAction) Assert.Single( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Level", catalogue ) ).Actions );
            Assert.Equal( "PostSharp.Patterns.Xaml.DependencyPropertyAttribute", action.AttributeFullName );
            Assert.Empty( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer", catalogue ) ).Actions );
        }

        // XAML: the command on a void method (with or without its Can property), none on a method that returns a value;
        // the C# enhancer of the second action adds the method's [Command] property, its Can property and
        // [NotifyPropertyChanged] on the class.
        [Fact]
        public async Task CatalogueOffersCommandsOnVoidMethodsOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Xaml.CommandDiagnosticActionRule() },
                                                     this.evaluator, default );

            var (context, actions) = await this.GetActionsAsync<MethodDeclarationSyntax>( "Cancel", catalogue );
            Assert.Equal( new[] { "Add command", "Add command with CanExecute property" }, actions.Select( a => a.Caption ) );
            Assert.Empty( ( await this.GetActionsAsync<MethodDeclarationSyntax>( "Total", catalogue ) ).Actions );

            using ( var ideWorkspace = new IdeHost.Workspace() )
            {
                var rewriter = new Services.Language.CSharp.CSharpAddCommandEnhancer( new AddCommandSpec( true, true, context.CodeElement ), ideWorkspace );
                var solution = await rewriter.RewriteAsync( this.workspace.CurrentSolution, CancellationToken.None );

                var text = ( await solution.GetDocument( this.document.Id ).GetTextAsync() ).ToString();
                Assert.Contains( "using PostSharp.Patterns.Xaml;", text );
                Assert.Matches( @"\[Command\]\s*public ICommand CancelCommand \{ get; private set; \}\s*public bool CanCancel \{ get; set; \}\s*public void Cancel\(\)", text );
                Assert.Matches( @"\[NotifyPropertyChanged\]\s*public class Order", text );
            }
        }

        // Model: "make aggregatable" on a class without any aggregatable attribute, none on a class that has the one of
        // another aggregatable rule (the rules give their attributes to it).
        [Fact]
        public async Task CatalogueOffersAggregatableOnClassesWithoutAnAggregatableAttribute()
        {
            var disposable = new Services.QuickAction.Actions.Domain.DisposableActionDiagnosticActionRule();
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Domain.ActionRuleAggregatableActionDiagnosticActionRule( new[] { disposable } ) },
                                                     this.evaluator, default );

            var action = (CustomAttributeQuickAction) Assert.Single( ( await this.GetActionsAsync<ClassDeclarationSyntax>( "Order", catalogue ) ).Actions );
            Assert.Equal( "PostSharp.Patterns.Model.AggregatableAttribute", action.AttributeFullName );
            Assert.Empty( ( await this.GetActionsAsync<ClassDeclarationSyntax>( "Crate", catalogue ) ).Actions );
        }

        // Its dialog lists the reference fields of the class (here without the rule of [Disposable], so it is offered
        // on the crate), for the user to choose their relationship.
        [Fact]
        public async Task AggregatableDialogListsTheReferenceFieldsOfTheClass()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new Services.QuickAction.Actions.Domain.ActionRuleAggregatableActionDiagnosticActionRule(
                                                         new Services.QuickAction.Actions.Domain.AggregatableAttributeQuickActionDiagnosticActionRule[0] ) },
                                                     this.evaluator, default );

            var (context, actions) = await this.GetActionsAsync<ClassDeclarationSyntax>( "Crate", catalogue );
            var instance = (Services.QuickAction.Actions.Domain.AggregatableClientActionInstance) await Assert.Single( actions ).CreateInstanceAsync( context, CancellationToken.None );
            instance.State.PopulateMembers( context.CodeElement );

            Assert.Equal( new[] { "Orders", "pending", "Last" }, instance.State.Members.Select( m => m.MemberName ) );
        }

        // The child-field type rule (COM008): offered on a [Child] list, not on a [Child] of another type.
        [Fact]
        public async Task CatalogueOffersTheChildFieldTypeChangeOnChildCollectionsOnly()
        {
            var catalogue = new QuickActionProvider( new IQuickActionRule[] { new ChildFieldTypeRuleActionRule( default ) }, this.evaluator, default );

            var action = Assert.Single( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Orders", catalogue ) ).Actions );
            Assert.Equal( "Change type to AdvisableCollection or AdvisableDictionary", action.Caption );
            Assert.Empty( ( await this.GetActionsAsync<PropertyDeclarationSyntax>( "Last", catalogue ) ).Actions );
        }

        // The child-field type change also retypes the collection that another property's getter assigns to the field.
        [Fact]
        public async Task ChildFieldTypeChangeRetypesTheFieldAssignedInAnotherProperty()
        {
            var (context, _) = await this.GetActionsAsync<VariableDeclaratorSyntax>( "pending" );
            var rewriter = (IRoslynCodeEnhancer) await context.LanguageAdapter.GetRewriterAsync( new ChangeChildFieldTypeEnhancementSpec( context.CodeElement ), CancellationToken.None );
            var solution = await rewriter.RewriteAsync( this.workspace.CurrentSolution, CancellationToken.None );

            var text = ( await solution.GetDocument( this.document.Id ).GetTextAsync() ).ToString();
            Assert.Matches( @"private AdvisableCollection<Order>\s*pending;", text );
            Assert.Matches( @"pending = new AdvisableCollection<Order>\s*\(\);", text );
        }

        // The analyzer that the IDE's Roslyn host creates takes the catalogue's rules from the package's services and
        // supports their diagnostics, the lock rule's among them.
        [Fact]
        public void AnalyzerSupportsTheCatalogueDiagnostics()
        {
            var analyzer = new global::PostSharp.VisualStudio.View.Diagnostics.PostSharpDiagnosticAnalyzer();

            Assert.Contains( "THR016", analyzer.SupportedDiagnostics.Select( d => d.Id ) );
        }

        // Including the global aspects file that is on disk but not in the project: a project system that gives the
        // added item no code model still has the file included, and the task completes.
        [Fact]
        public async Task IncludingAFileWithoutCodeModelCompletes()
        {
            var item = HostObject<EnvDTE.ProjectItem>.Create( _ => null );
            var items = HostObject<EnvDTE.ProjectItems>.Create( call => call.MethodName == "AddFromFile" ? item : null );
            var project = HostObject<EnvDTE.Project>.Create( call => call.MethodName == "get_ProjectItems" ? items : null );
            var task = new Services.QuickAction.Tasks.IncludeFileTask( project, @"C:\Shop\GlobalAspects.cs" );

            await task.ExecuteAsync( null, CancellationToken.None );

            Assert.Same( item, task.FileCodeModel.Parent );
        }

        // The light bulb asks a custom-attribute action whether it can show a preview: it can, as no package is to be
        // installed for it (the instance's install step is set up when the instance is created).
        [Fact]
        public async Task CustomAttributeActionSupportsPreviewWhenNoPackageIsToBeInstalled()
        {
            var (context, actions) = await this.GetActionsAsync<PropertyDeclarationSyntax>( "Customer" );
            var instance = new CustomAttributeQuickActionInstance( (CustomAttributeQuickAction) Assert.Single( actions ), context );

            Assert.True( await instance.IsPreviewSupportedAsync( CancellationToken.None ) );
        }

        // Logging added to a whole project while the dialog has no profile selected (no profile in the list): the
        // attribute gets no profile name.
        [Fact]
        public async Task ProjectLoggingWithoutASelectedProfileNamesNoProfile()
        {
            var project = await PsProjectInfo.CreateAsync( IdeHost.CreateProjectHierarchy( this.document.Project.FilePath, "Shop" ), new PsSolutionInfo( null ) );
            var action = (CustomAttributeQuickAction) Assert.Single( new Services.QuickAction.Actions.Diagnostics.LogActionDiagnosticActionRule().Actions );
            var instance = new ProjectLogActionInstance( action, new RoslynContext( project ) );

            var properties = new Dictionary<string, string>();
            instance.PopulateProperties( properties );

            Assert.False( properties.ContainsKey( "ProfileName" ) );
        }

        private sealed class ProjectLogActionInstance : Services.QuickAction.Actions.Diagnostics.LogActionInstance
        {
            public ProjectLogActionInstance( CustomAttributeQuickAction parent, QuickActionContext context ) : base( parent, context )
            {
            }

            public void PopulateProperties( IDictionary<string, string> properties ) => this.PopulateAttributeProperties( properties );
        }
    }
}
