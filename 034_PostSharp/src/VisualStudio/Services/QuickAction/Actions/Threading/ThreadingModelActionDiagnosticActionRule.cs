/*
 * Defines a rule that can be aggregated with other attribute rules, and its nested threading-model
 * action. The action exposes a package dependency, builds an aggregatable client instance when
 * invoked, and adds an optional documentation article to the assistant content.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Immutable]
    internal sealed partial class ThreadingModelActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        [Immutable]
        [HasOnInstanceConstructed]
        private partial class ThreadingModelAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// Marked [Reference] so that this immutable object points to the package spec instead
            /// of owning it as a child.
            /// </summary>
            [Reference]
            private readonly DependencySpec package;

            [Reference]
            private readonly DocumentationArticle documentation;

            public override DependencySpec Package => this.package;

            /// <summary>
            /// Completes synchronously: the instance is built at once and wrapped in a ValueTask,
            /// and the cancellation token is never checked.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(
                QuickActionContext context,
                CancellationToken cancellationToken) =>
                new AggregatableClientActionInstance( this, context ).ToValueTask<IQuickActionInstance>();

            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // The base content is added first, so the documentation article comes after it.
                base.PopulateAssistantTasks( assistantContent );

                // When the documentation article is null, nothing extra is added and the base
                // tasks alone remain.
                if ( this.documentation != null )
                {
                    assistantContent.DocumentationArticles.Add( this.documentation );
                }
            }
        }

    }
}
