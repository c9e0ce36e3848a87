/*
 * Finds the quick actions that apply to a declaration and groups them for display. The constructor
 * indexes every rule under each target kind it accepts, and the lookups use that index to go from
 * a declaration kind to its rules and then to their actions. The eligibility methods first wait
 * briefly for the visibility manager, then drop hidden actions and ask the context evaluator about
 * each action's rule. GetActionInstancesViewModelAsync builds on that: featured actions come
 * first, and any other eligible actions are folded into a single "Add aspect" group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Collections;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction.Actions;
using PostSharp.VisualStudio.Services.QuickAction.Diagnostics;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public partial class QuickActionProvider
    {
        [Reference]
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;
        /// <summary>
        /// Filled asynchronously, so callers must wait on it before reading Value; IsEligibleAsync
        /// reads Value directly and relies on its callers having done so.
        /// </summary>
        private AsyncRef<IQuickActionVisibilityManager> quickActionVisibilityManager;
        [Reference]
        private IReadOnlyList<IQuickActionRule> quickActionRules;
        
        /// <summary>
        /// Built once in the constructor; a rule that accepts several targets is stored under each
        /// of them.
        /// </summary>
        [Reference]
        private readonly MultiDictionary<MulticastTargets, IQuickActionRule> quickActionsPerTarget;

        public IEnumerable<IQuickActionRule> GetRules( MulticastTargets target )
        {
            // The indexer can yield null for a target with no rules, so an empty sequence is
            // returned in that case.
            return this.quickActionsPerTarget[target] ?? Enumerable.Empty<IQuickActionRule>();
        }

        public IReadOnlyList<IQuickActionRule> Rules => this.quickActionRules;

        /// <summary>
        /// Flattens the actions of the rules indexed under target, keeping only those the predicate
        /// accepts; a null predicate keeps them all. Cancellation is checked once per rule, not
        /// once per action.
        /// </summary>
        public IReadOnlyList<IQuickAction> GetActions( MulticastTargets target, Func<IQuickAction, bool> predicate, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            List<IQuickAction> suggestedActions = new List<IQuickAction>();

            foreach ( IQuickActionRule rule in this.GetRules( target ) )
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach ( IQuickAction action in rule.Actions )
                {
                    if ( predicate == null || predicate( action ) )
                    {
                        suggestedActions.Add( action );
                    }
                }
            }

            return suggestedActions;
        }

        /// <summary>
        /// Same flattening, but over every entry of Rules rather than the per-target index, so each
        /// rule contributes once for each time it appears in the list.
        /// </summary>
        public IReadOnlyList<IQuickAction> GetActions( Predicate<IQuickAction> predicate = null, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            List<IQuickAction> suggestedActions = new List<IQuickAction>();

            foreach ( IQuickActionRule rule in this.Rules )
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach ( IQuickAction action in rule.Actions )
                {
                    if ( predicate == null || predicate( action ) )
                    {
                        suggestedActions.Add( action );
                    }
                }
            }

            return suggestedActions;
        }

        /// <summary>
        /// Eligibility is decided per rule with the evaluator passed in, not the injected one, and
        /// visibility is not consulted; an ineligible rule drops all of its actions at once.
        /// </summary>
        public async ValueTask<List<IQuickAction>> GetActionsAsync( IQuickActionContextFilterEvaluator evaluator, QuickActionContext context,
                                                                   Predicate<IQuickAction> predicate,
                                                                   CancellationToken cancellationToken )
        {
            var actions = new List<IQuickAction>();

            foreach ( var diagnostic in this.GetRules( context.DeclarationKind ) )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( await evaluator.IsEligibleAsync( context, diagnostic, cancellationToken ) )
                {
                    foreach ( var action in diagnostic.Actions )
                    {
                        if ( predicate == null || predicate( action ) )
                        {
                            actions.Add( action );
                        }
                    }
                }
            }

            return actions;
        }

        public async ValueTask<bool> HasEligibleQuickActionAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            // If the visibility manager is still unavailable when the wait ends, nothing counts as
            // eligible. IsEligibleAsync reads the manager's Value, so it must not run before this
            // check.
            if ( !await this.quickActionVisibilityManager.WhenAvailableOrTimeoutAsync( 100, cancellationToken ) )
            {
                return false;
            }
            
            foreach ( var rule in this.GetRules( context.DeclarationKind ) )
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Iterates over a copy of the rule's actions, and returns as soon as one eligible
                // action is found.
                foreach ( var action in rule.Actions.ToList() )
                {
                    if ( await this.IsEligibleAsync( context, action, cancellationToken ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private async ValueTask<bool> IsEligibleAsync( QuickActionContext context, IQuickAction action, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Hidden actions are rejected without calling the evaluator.
            if ( this.quickActionVisibilityManager.Value.GetVisibility( action ) == QuickActionVisibility.Hidden )
            {
                TraceUtility.TraceInformation( "   {0} is hidden. Skipping.", action.GetType().FullName );
                return false;
            }

            // Eligibility is judged on the action's own rule, so actions that share a rule get the
            // same answer unless they are hidden.
            return await this.quickActionContextEvaluator.IsEligibleAsync( context, action.Rule, cancellationToken );
        }

        public async ValueTask<List<IQuickAction>> GetEligibleActionsAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            var actions = new List<IQuickAction>();

            // An unavailable manager gives an empty list, which the view-model method reports as
            // "no eligible action".
            if ( !await this.quickActionVisibilityManager.WhenAvailableOrTimeoutAsync( 100, cancellationToken ) )
            {
                return actions;
            }
            
            // Actions are checked one after another, each awaited before the next, and are kept in
            // rule order.
            foreach ( var action in this.GetActions( context.DeclarationKind, null, cancellationToken ) )
            {
                TraceUtility.TraceInformation( "Considering eligibility of action {0}.", action.GetType().FullName );

                if ( await this.IsEligibleAsync( context, action, cancellationToken ) )
                {
                    actions.Add( action );
                }
            }

            return actions;
        }

        public async ValueTask<IEnumerable<IQuickActionInstance>> GetActionInstancesViewModelAsync( QuickActionContext context,
                                                                                                 CancellationToken cancellationToken )
        {
            var eligibleActions = await this.GetEligibleActionsAsync( context, cancellationToken );

            if ( eligibleActions.Count == 0 )
            {
                TraceUtility.TraceInformation( "  no eligible action" );
                return Enumerable.Empty<IQuickActionInstance>();
            }

            var visibilityManager = await this.quickActionVisibilityManager.GetValueAsync( cancellationToken );

            // Only featured actions become top-level entries, and they are placed ahead of the
            // "Add aspect" group.
            var featuredActionInstances = await eligibleActions.Where(
                action => visibilityManager.GetVisibility( action ) == QuickActionVisibility.Featured ).CreateInstancesAsync(
                context, cancellationToken );

            var alreadyAddedActions = new HashSet<IQuickActionInstance>();
            var actionList = new List<IQuickActionInstance>();

            foreach ( var actionInstance in featuredActionInstances )
            {
                actionList.Add( actionInstance );
                
                // Children of a featured group are recorded so that actions already reachable
                // through the group do not count as missing.
                if ( actionInstance is IQuickActionInstanceGroup children )
                {
                    foreach ( var instance in children.Children )
                    {
                        alreadyAddedActions.Add( instance );
                    }
                }
            }

            // The extra group is considered only when the number of featured instances differs
            // from the number of eligible actions.
            if ( featuredActionInstances.Count != eligibleActions.Count )
            {
                // Despite its name, this list holds every eligible action that is not a group,
                // whether featured or not.
                var nonFeaturedActions = eligibleActions.Where( action => !action.IsGroup ).ToList();

                // Matches actions against the QuickAction of both the featured instances and their
                // children. For example, with eligible actions A, B and C, where A is featured and
                // is a group whose child points at B, only C is missing.
                var missingActions = nonFeaturedActions.
                    Except(
                        alreadyAddedActions.Union( featuredActionInstances ).Select(
                            instance => instance.QuickAction ) );

                if ( missingActions.Any() )
                {
                    // Add the "AddAspectAction" group.
                    var missingInstances = await nonFeaturedActions.CreateInstancesAsync( context, null, cancellationToken );
                    if ( missingInstances.Count > 0 )
                    {
                        // With 0 featured instances the label is "Add aspect"; with 1 or more it
                        // is "Add another aspect".
                        var text = featuredActionInstances.Count == 0 ? "Add aspect" : "Add another aspect";
                        var addAspectInstance = await new AddAspectAction( missingInstances, text ).CreateInstanceAsync( context, cancellationToken );
                        actionList.Add( addAspectInstance );
                    }
                }
            }

            TraceUtility.TraceInformation( "  found {0} actions", actionList.Count );

            return actionList;
        }

        public QuickActionProvider()
        {
            // Initialize our mapping dictionary
            this.quickActionsPerTarget = new MultiDictionary<MulticastTargets, IQuickActionRule>();
            // The loop below reads Rules, so it runs only after ImportServices.
            this.ImportServices();

            foreach ( var rule in this.Rules )
            {
                // EnumerateTargets calls the callback for each target the rule accepts, and the
                // rule is added under each one.
                rule.AcceptableTargets.EnumerateTargets( t => this.quickActionsPerTarget.Add( t, rule ) );
            }
        }
    }
}
