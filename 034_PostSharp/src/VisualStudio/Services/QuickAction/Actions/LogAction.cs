/*
 * Defines a custom-attribute quick action and its instance, which turn the user's choices into
 * attribute properties and constructor arguments. LogAction creates a LogActionInstance bound to
 * itself and the context. The instance supplies its own LogActionInstanceState and reads it back
 * through State, then emits multicast options and the selected profile name. Both types add
 * assistant content: a documentation article and a task about configuring a logging back-end.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Activities;
using PostSharp.VisualStudio.View.Dialogs.Diagnostics;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions
{
    namespace Diagnostics
    {
        [Immutable]
        internal sealed partial class LogActionDiagnosticActionRule : CustomAttributeQuickActionRule
        {
            [Immutable]
            private sealed partial class LogAction : CustomAttributeQuickAction
            {
                public override System.Threading.Tasks.ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, System.Threading.CancellationToken cancellationToken )
                {
                    // No asynchronous work is needed, so the instance is built immediately and
                    // wrapped in a completed ValueTask.
                    return new LogActionInstance( this, context ).ToValueTask<IQuickActionInstance>();
                }
                
                public override void PopulateAssistantTasks(AssistantContent assistantContent)
                {
                    base.PopulateAssistantTasks(assistantContent);
                    assistantContent.DocumentationArticles.Add(new DocumentationArticle("add-logging", "Adding Detailed Logging to your Solution"));
                }
            }
        }

        public partial class LogActionInstance
        {
            protected override QuickActionInstanceState CreateState()
            {
                // The State property below casts base.State to LogActionInstanceState, so this
                // override must return that type or the cast throws.
                return new LogActionInstanceState();
            }

            public new LogActionInstanceState State => (LogActionInstanceState) base.State;


            protected override void PopulateAttributeProperties(IDictionary<string, string> properties)
            {
                base.PopulateAttributeProperties(properties);
                var state = this.State;
                
                // Multicast options are written only once they have been set on the state.
                if (state.MulticastOptions != null)
                {
                    this.SetMulticastOptions( state.MulticastOptions, properties );
                }

                // The profile goes in as a named property only in project context, and only for
                // profiles other than "Default" and "Exceptions". For example, "Audit" yields
                // ProfileName=Audit.
                if (this.Context.ContextKind == QuickActionContextKind.Project &&
                    state.SelectedProfile != null &&
                    state.SelectedProfile.ProfileName != "Default" &&
                    state.SelectedProfile.ProfileName != "Exceptions")
                {
                    properties.Add("ProfileName", state.SelectedProfile.ProfileName);
                }
            }
            
            protected override void PopulateAttributeArguments(ICollection<string> arguments)
            {
                var state = this.State;

                // Unlike the property path, the context kind is not checked here. A profile such
                // as Audit is added as the quoted literal "Audit".
                if (state.SelectedProfile != null &&
                    state.SelectedProfile.ProfileName != "Default" &&
                    state.SelectedProfile?.ProfileName != "Exceptions")
                {
                    arguments.Add($"\"{state.SelectedProfile.ProfileName}\"");
                }
            }
            
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);
                assistantContent.OtherTasks.Add(new OtherAssistantItem("configuring-logging-backend", "Configuring logging back-end", "A logging back-end must be configured before you can see the new detailed logging in log files.", "Read more", Links.ConfiguringLoggingBackend));
            }
        }
    }
}
