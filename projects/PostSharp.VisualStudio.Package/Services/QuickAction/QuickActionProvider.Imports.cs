using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The provider's services (the rules, the filter evaluator, the visibility manager) are imports that the
    // locator's aspects set once woven (its parameterless constructor maps rules it reads through them); unwoven, the
    // package hands them to this constructor, which then maps the rules by multicast target as the other one does.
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
    }
}
