using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The constructors of the "select an action" group (095's, ported to the asynchronous quick actions of 034),
    // which no copy of the classes holds: the group keeps the options of its dialog, and its instance the instances
    // it offers to choose from.
    internal abstract partial class SelectActionAction
    {
        protected SelectActionAction( QuickActionRule rule, string caption, SelectActionOptions options )
            : base( rule, caption )
        {
            this.options = options;
        }
    }

    internal partial class SelectActionActionInstance
    {
        public SelectActionActionInstance( SelectActionAction parent, QuickActionContext context, ImmutableList<QuickActionInstance> quickActionInstances,
                                           SelectActionOptions options )
            : base( parent, context )
        {
            this.quickActionInstances = quickActionInstances;
            this.options = options;
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Actions
{
    using PostSharp.Extensibility;

    // The "add aspect" group that the provider builds from the eligible actions that are not featured (`new
    // AddAspectAction( instances, "Add aspect" )`); no copy of it holds its constructor. Its rule accepts every
    // declaration: the group only gathers actions whose own rules accepted the declaration.
    internal sealed partial class AddAspectAction
    {
        public AddAspectAction( IEnumerable<IQuickActionInstance> actions, string caption )
            : base( new DiagnosticActionRule(), caption, new SelectActionOptions( caption, caption, "Select the aspect to add:" ) )
        {
            this.actions = ImmutableArray.CreateRange( actions );
        }

        private partial class DiagnosticActionRule
        {
            public DiagnosticActionRule()
                : base( null, MulticastTargets.All, MulticastAttributes.All )
            {
            }
        }
    }
}
