/*
 * Offers a quick action that adds a command to a code element, with an optional CanExecute
 * property. CommandAction holds that choice and creates a CommandActionInstance for each context.
 * When applied, the instance first installs PackageSpec.Xaml50Package if the project lacks it,
 * then runs a code transformation. The rewriter for that transformation comes from AddCommandSpec.
 * The preview path builds the same rewriter, but only when the package is already installed.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.Search;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Settings.Workspaces;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs.Model;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    [Immutable]
    public partial class CommandDiagnosticActionRule : QuickActionRule
    {
        [Immutable]
        private partial class CommandAction : QuickAction
        {
            /// <summary>
            /// The action needs at least the minimum version declared by the Xaml50Package spec.
            /// </summary>
            public override System.Version RequiredVersion => PackageSpec.Xaml50Package.MinVersion;

            public bool AddCanExecuteProperty { get; }

            public override ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
            {
                return new CommandActionInstance( this, context ).ToValueTask<IQuickActionInstance>();
            }

            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                base.PopulateAssistantTasks( assistantContent );
                // Keeps the base assistant tasks and adds one documentation article about
                // commands.
                assistantContent.DocumentationArticles.Add( new DocumentationArticle( "command", "Learn how to customize your Command." ) );
            }
        }

        [Immutable]
        private partial class CommandActionInstance : QuickActionInstance, IPreviewableQuickActionInstance
        {
            [Reference]
            private IPackageService packageService;

            [Reference]
            private IQuickActionContextFilterEvaluator filterEvaluator;

            /// <summary>
            /// Checked through IsAvailable before preview; a missing language service disables
            /// preview rather than failing.
            /// </summary>
            private AsyncRef<ILanguageService> languageService;

            public override async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
            {
                var package = PackageSpec.Xaml50Package;
                var tasks = new List<IProgressTask>();

                // Install tasks are added before the transformation task, so the package is
                // present when the rewriter runs. The install tasks are always fetched with
                // acceptCache true, whatever the caller passed.
                if ( !await this.packageService.IsPackageInstalledAsync( this.Context.Project, package, cancellationToken ) )
                {
                    tasks.AddRange( await new InstallPackageProcess( package, this.Context.Project, this.packageService ).GetTasksAsync( true, cancellationToken ) );
                }

                var rewriter = await this.CreateRewriterAsync( cancellationToken );
                tasks.Add( new CodeTransformationProgressTask( rewriter ) );

                return tasks;
            }

            private async Task<ICodeEnhancer> CreateRewriterAsync( CancellationToken cancellationToken )
            {
                // Assumes the parent is a CommandAction; any other parent type throws
                // InvalidCastException here.
                var addCanExecuteProperty = ( (CommandAction) this.Parent ).AddCanExecuteProperty;

                // The attribute is added only when a CanExecute property is requested and the
                // declaring type does not already match the NotifyPropertyChangedAttribute filter.
                // For example, true with the attribute present gives false. The && short-circuits,
                // so the filter is not evaluated when no property is added.
                var addNotifyPropertyChangedAttribute = addCanExecuteProperty &&
                                                        !await this.filterEvaluator.EvaluateFilterAsync( this.Context.DeclaringTypeContext,
                                                                                                         new CustomAttributeFilter(
                                                                                                             "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute" ), cancellationToken );

                return await new AddCommandSpec( addCanExecuteProperty, addNotifyPropertyChangedAttribute, this.Context.CodeElement ).
                    CreateRewriterAsync( cancellationToken );
            }

            public async ValueTask<bool> IsPreviewSupportedAsync( CancellationToken cancellationToken )
            {
                if ( !this.languageService.IsAvailable )
                {
                    return false;
                }

                // There is no install step here, unlike GetTasksAsync, so a project without the
                // package gets no preview.
                if ( !await this.packageService.IsPackageInstalledAsync( this.Context.Project, PackageSpec.Xaml50Package, cancellationToken ) )
                {
                    return false;
                }

                return true;
            }

            public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync( CancellationToken cancellationToken )
            {
                // Builds a new rewriter on every call through the same path as GetTasksAsync, so
                // the preview shows the same edits that applying makes.
                var rewriter = await this.CreateRewriterAsync( cancellationToken );
                return new List<ICodeEnhancer> { rewriter };
            }
        }
    }
}
