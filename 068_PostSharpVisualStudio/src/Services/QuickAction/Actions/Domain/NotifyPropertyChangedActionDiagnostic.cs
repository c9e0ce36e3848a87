/*
 * Exports a quick-action rule through MEF so the rule host can discover it. The rule offers one
 * nested action. That action adds an INotifyPropertyChanged documentation link to the assistant
 * content after the base tasks.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Common;
using PostSharp.VisualStudio.Services.QuickAction.Common;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickActionRule) )]
    sealed partial class NotifyPropertyChangedActionDiagnostic : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Appends to the list it is given, leaving any actions already in it in place.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Passes this rule to the action's constructor.
            quickActions.Add( new NotifyPropertyChangedAction( this ) );
        }

        [Freezable]
        sealed partial class NotifyPropertyChangedAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // Base tasks go in first, so the article follows whatever the base adds.
                base.PopulateAssistantTasks( assistantContent );

                assistantContent.DocumentationArticles.Add( new DocumentationArticle( @"inotifypropertychanged", "Automatically implementing INotifyPropertyChanged" ) );
            }
        }
    }
}
