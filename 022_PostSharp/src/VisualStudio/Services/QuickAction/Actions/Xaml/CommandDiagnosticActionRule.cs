/*
 * Offers a quick action that adds a command to the current code element, optionally with a
 * can-execute property. The action object creates an instance bound to the quick action context.
 * For that context, the instance builds a task list that installs the XAML package only if it is
 * missing and then appends a code transformation. Both the task list and the preview path obtain
 * their rewriter from the same building step. The package checks call Context.Projects.Single(),
 * which throws unless the context holds exactly one project.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    [Immutable]
    public partial class CommandDiagnosticActionRule : QuickActionRule { 
        [Immutable]
        private partial class CommandAction : QuickAction { 
            /// <summary>
            /// Uses the same package spec that the instance checks and installs, so the action's
            /// version requirement and the installed package stay in step.
            /// </summary>
            public override Version RequiredVersion => PackageSpec.Xaml50Package.MinVersion ;

            /// <summary>
            /// Read by the instance through its Parent to decide whether the generated command gets
            /// a can-execute property.
            /// </summary>
            public bool AddCanExecuteProperty { get; }

            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                // Building the instance needs no awaiting, so it is wrapped in an
                // already-completed ValueTask.
                return new CommandActionInstance(this, context).ToValueTask<IQuickActionInstance>();
            }

            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);
                assistantContent.DocumentationArticles.Add(new DocumentationArticle(tag: "command",
                    title: "Learn how to customize your Command."));
            }
        }
        [Immutable]
        private partial class CommandActionInstance : QuickActionInstance, IPreviewableQuickActionInstance {
            [Reference]
            private IPackageService packageService { get; set; }
            [Reference]
            private IQuickActionContextFilterEvaluator filterEvaluator { get; set; }

            public override async Task<IEnumerable<Settings.Wizard.Progress.IProgressTask>>
                GetTasksAsync(bool acceptCache, CancellationToken cancellationToken = default)
            {
                var package = PackageSpec.Xaml50Package;
                var tasks = new List<Settings.Wizard.Progress.IProgressTask>();

                // The install tasks go into the list before the transformation task, so the code
                // is rewritten only after the package is in the project.
                if (!await packageService.IsPackageInstalledAsync(Context.Projects.Single(),
                    package,
                    cancellationToken))
                {
                    var installPackageProcess = new InstallPackageProcess(
                        package,
                        Context.Projects.Single(),
                        packageService);
                    // Always passes acceptCache: true to the install process, whatever the caller
                    // passed.
                    tasks.AddRange(await installPackageProcess.GetTasksAsync(acceptCache: true, cancellationToken));
                }

                // The transformation task is added whether or not an install step came before it.
                var assistantRewriter = await CreateRewriterAsync(cancellationToken);
                tasks.Add(new CodeTransformationProgressTask(assistantRewriter));

                return tasks;
            }

            private async Task<ICodeEnhancer> CreateRewriterAsync(CancellationToken cancellationToken)
            {
                var addCanExecuteProperty = ((CommandAction)Parent).AddCanExecuteProperty;
                // The && short-circuits, so the filter is evaluated only when a can-execute
                // property is requested. For example, with the flag true and the declaring type
                // already carrying NotifyPropertyChangedAttribute, the filter returns true and
                // addNotifyProperty becomes false.
                var addNotifyProperty = addCanExecuteProperty && !await this.filterEvaluator.EvaluateFilterAsync(
                    context: Context.DeclaringTypeContext,
                    filter: new CustomAttributeFilter(new[] { "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute" }),
                    cancellationToken);
                
                var rewriter = new AddCommandSpec(
                    addCanExecuteProperty: addCanExecuteProperty,
                    addNotifyProperty: addNotifyProperty,
                    codeElement: Context.CodeElement);
                return await rewriter.CreateRewriterAsync(cancellationToken);
            }

            public async ValueTask<bool> IsPreviewSupportedAsync(CancellationToken cancellationToken)
            {
                // Preview runs no install step, so it is offered only when the package is already
                // present.
                if (!await packageService.IsPackageInstalledAsync(Context.Projects.Single(),
                    PackageSpec.Xaml50Package, cancellationToken))
                {
                    return false;
                }

                return true;
            }
            
            public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync(CancellationToken cancellationToken)
            {
                // Returns the same single rewriter that GetTasksAsync wraps in its transformation
                // task.
                var assistantRewriter = await CreateRewriterAsync(cancellationToken);
                return new List<ICodeEnhancer>()
                {
                    assistantRewriter
                };
            }
        }
    }
}
