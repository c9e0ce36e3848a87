/*
 * Decides whether a quick-action rule applies to a code context. It checks project compatibility
 * and target kind first, then evaluates the rule's filters in order. Subclasses supply the checks
 * for each leaf filter kind through the abstract overloads. The public EvaluateAsync reads and
 * writes the context's cache when there is one, and EvaluateImplAsync dispatches on the filter
 * kind to the typed overload. The Not, Or and DeclaringType composites are evaluated here and
 * recurse through the cached EvaluateAsync, so nested filters share the same cache.
 */
using PostSharp.Extensibility;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.References;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Generic over the context type so that subclasses get their own context type in every filter
    /// overload, and so that composites can pass a declaring-type context back into the same
    /// methods.
    /// </summary>
    public abstract class QuickActionFilterEvaluator<T>
        where T : QuickActionContext
    {
        /// <summary>
        /// Subclass check for declaration contexts whose code element is not a namespace. It runs
        /// after the project check and before any filter, and returning false skips filter
        /// evaluation altogether.
        /// </summary>
        protected abstract bool IsEligibleImpl(
            T context,
            IQuickActionRule rule,
            CancellationToken cancellationToken);

        /// <summary>
        /// Each abstract overload returns whether the context matches one leaf filter kind. They
        /// are reached only through EvaluateImplAsync after the cast on filter.Kind, so they never
        /// see a filter of another kind.
        /// </summary>
        protected abstract ValueTask<bool> EvaluateAsync(T context, IsAbstractFilter filter, CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            BaseTypeFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            CustomAttributeFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            FieldOrAutomaticPropertyFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            HasSetterFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            BoundaryMemberFilter boundaryMember,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            IsOutParameterFilter isOutParameterFilter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            IsRefParameterFilter isRefParameterFilter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            StaticMemberFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            LocationTypeFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            LocationNameFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            LocationBaseTypeFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            ReferenceTypeLocationFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            VoidReturnTypeFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            HasByRefParameter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            IsInterfaceFilter filter,
            CancellationToken cancellationToken);

        protected abstract ValueTask<bool> EvaluateAsync(
            T context,
            PropertyAccessorFilter filter,
            CancellationToken cancellationToken);

        /// <summary>
        /// Runs the checks from cheapest to most specific: project compatibility, then target kind,
        /// then the filters. The first failing check returns false.
        /// </summary>
        public virtual async ValueTask<bool> IsEligibleAsync(
            T context,
            IQuickActionRule rule,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Checked before the context kind, so a rule for an incompatible project is
                // rejected whatever element is selected.
                if (!this.IsProjectCompatible(context, rule))
                {
                    TraceUtility.TraceInformation("   Incompatible project.");
                    return false;
                }

                // For any context that is not a declaration, the rule only has to accept one of
                // the two bits. For example, AcceptableTargets containing Assembly alone passes,
                // and a rule accepting only types fails.
                if (context.ContextKind != QuickActionContextKind.Declaration)
                {
                    if (
                        (rule.AcceptableTargets & (MulticastTargets.Assembly | MulticastTargetsEx.Namespace)) == 0 )
                    {
                        TraceUtility.TraceInformation("   Invalid target kind.");
                        return false;
                    }
                }
                else if (context.CodeElement.Kind == CodeElementKind.Namespace)
                {
                    if ((rule.AcceptableTargets & MulticastTargetsEx.Namespace) == 0 )
                    {
                        TraceUtility.TraceInformation("   Invalid on a namespace.");
                        return false;
                    }
                }
                else if (!this.IsEligibleImpl(context, rule, cancellationToken))
                {
                    return false;
                }

                // Filters are reached only after one of the three branches above has passed, and
                // all of them must hold (see AreFiltersSatisfiedAsync).
                var filtersOk = await this.AreFiltersSatisfiedAsync(context, rule.Filters, cancellationToken);
                if (filtersOk)
                {
                    TraceUtility.TraceInformation("    Eligible!");

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (TransientCodeModelException)
            {
                // A transient code-model failure anywhere in the checks or filters counts as not
                // eligible instead of propagating to the caller. Other exceptions, including
                // cancellation, still propagate.
                TraceUtility.TraceInformation("  TransientCodeModelException thrown - not eligible");
                return false;
            }
        }

        /// <summary>
        /// Entry point for every filter evaluation, including nested ones. With a cache, a null
        /// lookup means not yet computed. The result is then computed once and stored for this
        /// context and filter pair. Without a cache, every call evaluates again.
        /// </summary>
        public async ValueTask<bool> EvaluateAsync(
            T context,
            IQuickActionFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.Cache != null)
            {
                bool? result = context.Cache.GetFilterResult(context, filter);
                if (result.HasValue)
                {
                    return result.Value;
                }

                // The result is always a non-null bool here, so reading Value on the next lines
                // cannot throw.
                result = await this.EvaluateImplAsync(context, filter, cancellationToken);
                context.Cache.SetFilterResult(context, filter, result.Value);
                return result.Value;
            }

            return await this.EvaluateImplAsync(context, filter, cancellationToken);
        }

        [RetryOnTransientException]
        private async Task<bool> EvaluateImplAsync(T context, IQuickActionFilter filter, CancellationToken cancellationToken)
        {
            // Casts by Kind, so a filter whose Kind disagrees with its runtime type throws
            // InvalidCastException. Not, Or and DeclaringType resolve to the private overloads
            // below. None always matches, and any unlisted kind throws
            // ArgumentOutOfRangeException.
            switch ( filter.Kind )
            {
                case QuickActionFilterKind.BaseType:
                    return await this.EvaluateAsync(context, (BaseTypeFilter) filter, cancellationToken);

                case QuickActionFilterKind.IsBoundaryMember:
                    return await this.EvaluateAsync(context, (BoundaryMemberFilter)filter, cancellationToken);

                case QuickActionFilterKind.CustomAttribute:
                    return await this.EvaluateAsync(context, (CustomAttributeFilter)filter, cancellationToken);

                case QuickActionFilterKind.FieldOrAutomaticProperty:
                    return await this.EvaluateAsync(context, (FieldOrAutomaticPropertyFilter)filter, cancellationToken);

                case QuickActionFilterKind.HasSetter:
                    return await this.EvaluateAsync(context, (HasSetterFilter)filter, cancellationToken);

                case QuickActionFilterKind.IsOutParameter:
                    return await this.EvaluateAsync(context, (IsOutParameterFilter)filter, cancellationToken);

                case QuickActionFilterKind.LocationType:
                    return await this.EvaluateAsync(context, (LocationTypeFilter)filter, cancellationToken);

                case QuickActionFilterKind.LocationBaseType:
                    return await this.EvaluateAsync(context, (LocationBaseTypeFilter)filter, cancellationToken);

                case QuickActionFilterKind.LocationName:
                    return await this.EvaluateAsync(context, (LocationNameFilter)filter, cancellationToken);

                case QuickActionFilterKind.LocationTypeIsReferenceType:
                    return await this.EvaluateAsync(context, (ReferenceTypeLocationFilter)filter, cancellationToken);

                case QuickActionFilterKind.Not:
                    return await this.EvaluateAsync(context, (NegateFilter)filter, cancellationToken);

                case QuickActionFilterKind.Or:
                    return await this.EvaluateAsync(context, (OrFilter)filter, cancellationToken);

                case QuickActionFilterKind.IsStaticMember:
                    return await this.EvaluateAsync(context, (StaticMemberFilter)filter, cancellationToken);

                case QuickActionFilterKind.ReturnTypeIsVoid:
                    return await this.EvaluateAsync(context, (VoidReturnTypeFilter)filter, cancellationToken);

                case QuickActionFilterKind.IsRefParameter:
                    return await this.EvaluateAsync(context, (IsRefParameterFilter)filter, cancellationToken);

                case QuickActionFilterKind.HasByRefParameter:
                    return await this.EvaluateAsync(context, (HasByRefParameter)filter, cancellationToken);

                case QuickActionFilterKind.DeclaringType:
                    return await this.EvaluateAsync(context, (DeclaringTypeFilter)filter, cancellationToken);

                case QuickActionFilterKind.IsInterface:
                    return await this.EvaluateAsync(context, (IsInterfaceFilter)filter, cancellationToken);

                case QuickActionFilterKind.PropertyAccessor:
                    return await this.EvaluateAsync(context, (PropertyAccessorFilter)filter, cancellationToken);

                case QuickActionFilterKind.IsAbstract:
                    return await this.EvaluateAsync(context, (IsAbstractFilter)filter, cancellationToken);

                case QuickActionFilterKind.None:
                    return true;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns true when AcceptableProjects is null or when there are no target projects.
        /// Otherwise every target project must pass, and any UWP target project rejects the rule
        /// even if its frameworks would match.
        /// </summary>
        public bool IsProjectCompatible(QuickActionContext context, IQuickActionRule rule)
        {
            if ( IsUnreferencedSharedProjectContext(context ))
            {
                return false;
            }
            else if ( rule.AcceptableProjects == null )
            {
                return true;
            }
            else
            {
                foreach ( PsProjectInfo targetProject in context.TargetProjects )
                {
                    if ( targetProject.IsUwp )
                    {
                        return false;
                    }

                    // A shared project is judged by the projects that import it rather than by
                    // itself. Every target of every importing project must be compatible; for a
                    // normal project only its own targets are checked.
                    foreach (PsProjectInfo projectInfo in targetProject.IsShared ? (IEnumerable<PsProjectInfo>) targetProject.ImportingProjects : new[] { targetProject })
                    {
                        foreach (PsProjectTargetInfo projectTargetInfo in projectInfo.Targets)
                        {
                            // A single incompatible target framework set anywhere rejects the
                            // whole rule, so compatibility is all-or-nothing across projects.
                            if (!rule.AcceptableProjects.IsCompatible(projectTargetInfo.TargetFrameworks))
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// A shared project that no project imports cannot be built, so nothing applies to it.
        /// Solution contexts are excluded first, and because of short-circuit evaluation,
        /// context.Project is read only for other kinds.
        /// </summary>
        private static bool IsUnreferencedSharedProjectContext(QuickActionContext context)
        {
            return context.ContextKind != QuickActionContextKind.Solution &&
                   context.Project.IsShared &&
                   context.Project.ImportingProjects.Length == 0;
        }

        /// <summary>
        /// AND semantics: filters are evaluated in order and stop at the first false. An empty
        /// sequence returns true, so a rule without filters is eligible once the earlier checks
        /// pass.
        /// </summary>
        protected async ValueTask<bool> AreFiltersSatisfiedAsync(
            T context,
            IEnumerable<IQuickActionFilter> filters,
            CancellationToken cancellationToken)
        {
            // Iterate over the set of filters.
            foreach (IQuickActionFilter filter in filters)
            {
                // Checked before each filter so a long list can be abandoned between evaluations.
                cancellationToken.ThrowIfCancellationRequested();

                if ( !await this.EvaluateAsync(context, filter, cancellationToken) )
                {
                    TraceUtility.TraceInformation("    Not eligible because of {0} does not match.", filter);

                    // If we find a filter which is not satisfied, we're done.
                    return false;
                }
            }

            // If all filters have been satisifed, the quick action is eligible.
            return true;
        }
        

        /// <summary>
        /// Applies the nested filters to the type that declares the current element instead of to
        /// the element itself. Only declaration contexts can match. When there is no declaring
        /// type, the result is true unless the filter requires one.
        /// </summary>
        private async ValueTask<bool> EvaluateAsync(T context, DeclaringTypeFilter filter, CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            // Casting null to T yields null, so the null check below still works; a non-null
            // context of another type would throw here.
            var declaringTypeContext = (T) context.DeclaringTypeContext;
            if ( declaringTypeContext == null )
            {
                return !filter.RequiresDeclaringType;
            }
            else
            {
                // Children are combined with AND and stop at the first false, like
                // AreFiltersSatisfiedAsync. They go through the cached EvaluateAsync with the
                // declaring-type context as key, so results are shared with direct checks on that
                // type.
                foreach (var f in filter.Filters)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ( !await this.EvaluateAsync(declaringTypeContext, f, cancellationToken) )
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        
        private async ValueTask<bool> EvaluateAsync(T context, NegateFilter filter, CancellationToken cancellationToken)
        {
            // The inner result may come from the cache, and the negated value is cached separately
            // under the NegateFilter itself.
            return !(await this.EvaluateAsync(context, filter.Filter, cancellationToken));
        }

        /// <summary>
        /// OR semantics: returns true at the first child that matches and skips the rest. An empty
        /// child list returns false, the opposite of the empty AND case.
        /// </summary>
        private async ValueTask<bool> EvaluateAsync(T context, OrFilter filter, CancellationToken cancellationToken)
        {
            // Iterate over the set of filters.
            foreach (IQuickActionFilter childFilter in filter.Filters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (await this.EvaluateAsync(context, childFilter, cancellationToken))
                {
                    return true;
                }
            }

            return false;
        }

        
    }
}
