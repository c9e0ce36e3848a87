using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    // Constructors of 034's change-notification rule and action, which lost them: the rule offers its one action
    // (095's and 068's PopulateActions); the targets are those of 068's class-level model actions (instance classes,
    // not interfaces), the caption and attribute 068's, the package the model library's.

    internal sealed partial class NotifyPropertyChangedActionDiagnosticActionRule
    {
        public NotifyPropertyChangedActionDiagnosticActionRule()
            : base( null, MulticastTargets.Class, MulticastAttributes.Instance, DependencySpec.ModelPatternsPackage )
        {
            this.AddFilter( new NegateFilter( new IsInterfaceFilter() ) );
            this.AddAction( new NotifyPropertyChangedAction( this ) );
        }

        private sealed partial class NotifyPropertyChangedAction
        {
            public NotifyPropertyChangedAction( QuickActionRule rule )
                : base( rule, "Implement INotifyPropertyChanged", "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute" )
            {
            }
        }
    }
}
