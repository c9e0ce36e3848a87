/*
 * Registers a quick-action rule that offers one logging action built on the custom-attribute
 * quick-action base, and declares the state type for such actions. The rule adds a single
 * LogAction, which creates a LogActionInstance for each context and adds a logging documentation
 * article to the assistant content.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.Logging.Dialogs.ProfileFrame.Model;
using PostSharp.VisualStudio.Utils;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    /// <summary>
    /// Exporting under the IQuickActionRule contract lets MEF composition discover the rule by that
    /// interface type.
    /// </summary>
    [Export( typeof( IQuickActionRule ) )]
    [FreezableComponent]
    internal sealed class LogActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new LogAction( this ) );
        }

        [Freezable]
        private sealed class LogAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                return new LogActionInstance( this, context );
            }

            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // Base tasks are populated first, so the logging article is appended after them.
                base.PopulateAssistantTasks( assistantContent );
                assistantContent.DocumentationArticles.Add( new DocumentationArticle( "add-logging", "Adding Detailed Logging to your Solution" ) );
            }

        }
    }

    [ReaderWriterSynchronized]
    public partial class LogActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        /// <summary>
        /// [Child] makes these multicast options owned by this state, while [Reference] below only
        /// links to a profile owned elsewhere.
        /// </summary>
        [Child]
        public MulticastOptions MulticastOptions { get; set; }

        [Reference]
        public LogProfileModel SelectedProfile
        {
            get; set;
        }

    }
}
