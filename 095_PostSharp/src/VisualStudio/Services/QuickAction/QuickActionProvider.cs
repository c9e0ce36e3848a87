/*
 * Gathers quick-action rules from every imported source, indexes them by the declaration kinds
 * each rule accepts, and answers queries for the actions that apply to a target or a context. The
 * rule list, the diagnostics and the per-target index are each built lazily on first use, and the
 * latter two read the rule list, so sources are queried once. Queries narrow actions by target,
 * cancellation, an optional predicate, visibility and a context evaluator.
 * GetActionInstancesViewModel then turns eligible actions into featured instances, plus at most
 * one extra "Add aspect" entry holding the others, each wrapped in a view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Collections;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.QuickAction.Actions;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Exported as a MEF part under its own type, so consumers obtain the shared instance through
    /// composition.
    /// </summary>
    [Export(typeof(QuickActionProvider))]
    [Immutable]
    public class QuickActionProvider
    {
        [Reference]
        private readonly ICompositionService compositionService;

        [Reference]
        private readonly IQuickActionContextFilterEvaluator quickActionContextEvaluator;

        [Reference]
        private readonly Lazy<IEnumerable<IQuickActionRule>> quickActions;

        [Reference]
        private readonly Lazy<IQuickActionSource>[] quickActionSources;

        [Reference]
        private readonly Lazy<MultiDictionary<MulticastTargets, IQuickActionRule>> quickActionsPerTarget;

        [Reference]
        private readonly Lazy<IQuickActionVisibilityManager> quickActionVisibilityManager;

        [Reference]
        private readonly Lazy<IEnumerable<IQuickActionDiagnostic>> diagnostics;

        /// <summary>
        /// The composition service is resolved from the component model at construction, while the
        /// three Lazy fields only wrap factory methods, so no source is asked for rules until a
        /// query first needs them.
        /// </summary>
        [ImportingConstructor]
        public QuickActionProvider(Lazy<IQuickActionVisibilityManager> quickActionVisibilityManager, IQuickActionContextFilterEvaluator quickActionContextEvaluator, [ImportMany] Lazy<IQuickActionSource>[] quickActionSources, SVsServiceProvider serviceProvider)
        {
            this.quickActionVisibilityManager = quickActionVisibilityManager;
            this.quickActionContextEvaluator = quickActionContextEvaluator;
            this.quickActionSources = quickActionSources;
            this.compositionService = ((IComponentModel) serviceProvider.GetService(typeof(SComponentModel))).DefaultCompositionService;
            this.quickActions = new Lazy<IEnumerable<IQuickActionRule>>(this.CreateQuickActions);
            this.diagnostics = new Lazy<IEnumerable<IQuickActionDiagnostic>>(this.CreateDiagnostics);
            this.quickActionsPerTarget = new Lazy<MultiDictionary<MulticastTargets, IQuickActionRule>>(this.CreateQuickActionsPerTarget);
        }

        /// <summary>
        /// Each rule's AcceptableTargets reports individual targets through the callback, and the
        /// rule is added under every one of them, so a rule accepting two kinds appears under both
        /// keys.
        /// </summary>
        private MultiDictionary<MulticastTargets, IQuickActionRule> CreateQuickActionsPerTarget()
        {
            MultiDictionary<MulticastTargets, IQuickActionRule> perTarget = new MultiDictionary<MulticastTargets, IQuickActionRule>();
            foreach (IQuickActionRule rule in this.quickActions.Value)
            {
                rule.AcceptableTargets.EnumerateTargets(t => perTarget.Add(t, rule));
            }

            return perTarget;
        }

        public IEnumerable<IQuickActionDiagnostic> Diagnostics => this.diagnostics.Value;

        private IEnumerable<IQuickActionDiagnostic> CreateDiagnostics()
        {
            TraceUtility.TraceInformation("QuickActionProvider.CreateDiagnostics");
            // Diagnostics are the rules that also implement IQuickActionDiagnostic; ToArray fixes
            // the set so later reads skip filtering.
            return this.quickActions.Value.OfType<IQuickActionDiagnostic>().ToArray();
        }

        private IEnumerable<IQuickActionRule> CreateQuickActions()
        {
            TraceUtility.TraceInformation("QuickActionProvider.CreateQuickActions");

            // ToArray materializes the rules once, so later enumerations, the index and the
            // diagnostics all see the same rule objects instead of calling GetQuickActions again.
            return this.quickActionSources.SelectMany(source => source.Value.GetQuickActions()).ToArray();
        }

        public IEnumerable<IQuickActionRule> GetRules(MulticastTargets target)
        {
            // A target with no indexed rules yields an empty sequence rather than null.
            return this.quickActionsPerTarget.Value[target] ?? Enumerable.Empty<IQuickActionRule>();
        }

        public IEnumerable<IQuickActionRule> GetRules()
        {
            return this.quickActions.Value;
        }

        /// <summary>
        /// Runs as a deferred iterator: nothing happens until enumerated, cancellation is checked
        /// once per rule rather than per action, and a null predicate accepts every action.
        /// </summary>
        public IEnumerable<IQuickAction> GetActions(MulticastTargets target, CancellationToken cancellationToken = default(CancellationToken), Predicate<IQuickAction> predicate = null)
        {
            foreach (IQuickActionRule rule in this.GetRules(target))
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (IQuickAction action in rule.Actions)
                {
                    if (predicate == null || predicate(action))
                    {
                        yield return action;
                    }
                }
            }
        }

        public IEnumerable<IQuickAction> GetActions(CancellationToken cancellationToken = default(CancellationToken), Predicate<IQuickAction> predicate = null)
        {
            foreach (IQuickActionRule rule in this.GetRules())
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (IQuickAction action in rule.Actions)
                {
                    if (predicate == null || predicate(action))
                    {
                        yield return action;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one uses the caller's evaluator and tests each rule
        /// once against the context before yielding any of its actions.
        /// </summary>
        public IEnumerable<IQuickAction> GetActions(IQuickActionContextFilterEvaluator evaluator, QuickActionContext context, CancellationToken cancellationToken = default(CancellationToken), Predicate<IQuickAction> predicate = null)
        {
            foreach (IQuickActionRule rule in this.GetRules(context.DeclarationKind))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (evaluator.IsEligible(context, rule, cancellationToken))
                {
                    foreach (IQuickAction action in rule.Actions)
                    {
                        if (predicate == null || predicate(action))
                        {
                            yield return action;
                        }
                    }
                }
            }
        }

        public bool HasQuickAction(QuickActionContext context, CancellationToken cancellationToken)
        {
            // Any stops at the first eligible action, so the remaining rules and evaluations are
            // never run.
            return this.GetActions(context.DeclarationKind, cancellationToken).Any(action => this.IsEligible(context, action, cancellationToken));
        }

        private bool IsEligible(QuickActionContext context, IQuickAction action, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Hidden actions fail first and short-circuit the context evaluator; otherwise the
            // action's rule is evaluated, once per action, so a rule with three actions is
            // evaluated up to three times.
            return this.quickActionVisibilityManager.Value.GetVisibility(action) != QuickActionVisibility.Hidden
                   && this.quickActionContextEvaluator.IsEligible(context, action.Rule, cancellationToken);
        }

        public IEnumerable<IQuickAction> GetEligibleActions(QuickActionContext context, CancellationToken cancellationToken)
        {
            return this.GetActions(context.DeclarationKind, cancellationToken).Where(action => this.IsEligible(context, action, cancellationToken));
        }

        public IEnumerable<QuickActionInstanceViewModel> GetActionInstancesViewModel(QuickActionContext context, CancellationToken cancellationToken)
        {
            // Materialized because the eligible actions are enumerated several times below and
            // must not be recomputed.
            IQuickAction[] eligibleActions = this.GetEligibleActions(context, cancellationToken).ToArray();
            if (eligibleActions.Length == 0)
            {
                TraceUtility.TraceInformation("  no eligible action");
                return Enumerable.Empty<QuickActionInstanceViewModel>();
            }

            // Only actions whose visibility is Featured become top-level instances here; the null
            // argument applies no instance filter.
            List<IQuickActionInstance> instanceList = eligibleActions
                                                      .Where(action => this.quickActionVisibilityManager.Value.GetVisibility(action) == QuickActionVisibility.Featured)
                                                      .CreateInstances(context, null)
                                                      .ToList();

            // Children of group instances are collected so standard actions already reachable
            // inside a group count as covered.
            HashSet<IQuickActionInstance> children = new HashSet<IQuickActionInstance>();
            List<IQuickActionInstance> featuredInstances = new List<IQuickActionInstance>();
            foreach (IQuickActionInstance instance in instanceList)
            {
                featuredInstances.Add(instance);

                switch (instance)
                {
                    case IQuickActionInstanceGroup group:
                        foreach (IQuickActionInstance child in group.Children)
                        {
                            children.Add(child);
                        }

                        break;
                }
            }

            // If every eligible action produced one top-level instance, nothing is left over and
            // no extra entry is built.
            if (instanceList.Count != eligibleActions.Length)
            {
                List<IQuickAction> standardActions = eligibleActions.Where(action => action.IsGroup == false).ToList();
                // Checks whether any non-group action is covered neither by a top-level instance
                // nor by a group child; only then is the extra entry worth building.
                if (standardActions.Except(children.Union(instanceList).Select(instance => instance.QuickAction))
                                   .Any())
                {
                    // The extra entry lists all standard actions, featured ones included, keeping
                    // only instances that support invocation; if none do, no entry is added.
                    List<IQuickActionInstance> otherActions = standardActions.CreateInstances(context, instance => instance.IsInvokeSupported).ToList();

                    if (otherActions.Count > 0)
                    {
                        // The label reads "Add another aspect" when featured instances exist and
                        // "Add aspect" when the extra entry stands alone.
                        string text = instanceList.Count > 0 ? "Add another aspect" : "Add aspect";
                        IQuickActionInstance moreActionsInstances = new AddAspectAction(otherActions, text, this.compositionService).CreateInstance(context);
                        featuredInstances.Add(moreActionsInstances);
                    }
                }
            }

            TraceUtility.TraceInformation("  found {0} actions", featuredInstances.Count);

            // Select is deferred, so each enumeration of the result creates fresh view model
            // objects.
            return featuredInstances.Select(a => new QuickActionInstanceViewModel(a));
        }
    }
}
