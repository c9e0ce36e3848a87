using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The provider's services (the rules, the filter evaluator, the visibility manager) are imports that the
    // locator's aspects set once woven (its parameterless constructor maps rules it reads through them); unwoven, a
    // caller hands them to this constructor, which then maps the rules by multicast target as the other one does, or
    // the parameterless one takes them from the package's service repository.
    public partial class QuickActionProvider
    {
        public QuickActionProvider( IReadOnlyList<IQuickActionRule> rules, IQuickActionContextFilterEvaluator quickActionContextEvaluator,
                                    AsyncRef<IQuickActionVisibilityManager> quickActionVisibilityManager )
        {
            this.quickActionRules = rules;
            this.quickActionContextEvaluator = quickActionContextEvaluator;
            this.quickActionVisibilityManager = quickActionVisibilityManager;
            this.quickActionsPerTarget = new MultiDictionary<MulticastTargets, IQuickActionRule>();

            foreach ( var rule in this.Rules )
            {
                rule.AcceptableTargets.EnumerateTargets( t => this.quickActionsPerTarget.Add( t, rule ) );

                // The "add architecture constraint" group imports the provider that holds it.
                ( rule as Actions.Architecture.AddConstraintActionDiagnosticActionRule )?.ImportQuickActionProvider( this );
            }
        }

        // Created without arguments (by the package's service repository), the provider takes its imports from the
        // repository, as the locator's aspects would set them.
        private void ImportServices()
        {
            var repository = OwnServiceRepository.RunTimeInstance;
            this.quickActionRules = repository.GetServices( typeof(IQuickActionRule) ).Cast<IQuickActionRule>().ToList();
            this.quickActionContextEvaluator = (IQuickActionContextFilterEvaluator) repository.GetService( typeof(IQuickActionContextFilterEvaluator) );
            this.quickActionVisibilityManager = AsyncRef<IQuickActionVisibilityManager>.Service<IQuickActionVisibilityManager>();

            foreach ( var rule in this.quickActionRules.OfType<Actions.Architecture.AddConstraintActionDiagnosticActionRule>() )
            {
                rule.ImportQuickActionProvider( this );
            }
        }
    }
}
