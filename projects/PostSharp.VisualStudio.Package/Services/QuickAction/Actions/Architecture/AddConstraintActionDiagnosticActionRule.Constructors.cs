using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    // Constructors of the "add architecture constraint" group, which 034 lost: its targets, caption, dialog texts and
    // description are 068's AddConstraintAction's; like the "add aspect" group it names no package (the constraints it
    // gathers check theirs). Its imports, the filter evaluator and the provider built from the rules (this one
    // among them), are those the locator's aspects would set: the evaluator comes with the constructor, the provider
    // hands itself over once it exists (QuickActionProvider.Imports.cs).
    internal sealed partial class AddConstraintActionDiagnosticActionRule
    {
        // Created by the package's service repository: the evaluator is the repository's.
        public AddConstraintActionDiagnosticActionRule()
            : this( (IQuickActionContextFilterEvaluator) OwnServiceRepository.RunTimeInstance.GetService( typeof(IQuickActionContextFilterEvaluator) ) )
        {
        }

        public AddConstraintActionDiagnosticActionRule( IQuickActionContextFilterEvaluator quickActionContextEvaluator )
            : base( null, MulticastTargets.AnyType | MulticastTargets.AnyMember, MulticastAttributes.Default )
        {
            this.quickActionContextEvaluator = quickActionContextEvaluator;
            this.AddAction( new AddConstraintAction( this ) );
        }

        internal void ImportQuickActionProvider( QuickActionProvider provider )
        {
            this.quickActionProvider = provider;
        }

        private partial class AddConstraintAction
        {
            public AddConstraintAction( QuickActionRule rule )
                : base( rule, "Add architecture constraint",
                        new SelectActionOptions( "Select Constraint", "Select an architecture constraint.",
                                                 "The following architecture constraints are available to apply to the current element of code." ) )
            {
                this.Category = QuickActionCategory.Architecture;
                this.Description = "Open a dialog box that allows you to choose between available architecture constraints.";
            }
        }
    }
}
