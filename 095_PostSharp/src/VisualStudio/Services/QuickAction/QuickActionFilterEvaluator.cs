/*
 * Decides whether a quick action rule applies to a context. IsEligible first checks that the
 * target projects fit the rule, then branches on the context kind, and finally requires every rule
 * filter to pass. Evaluate turns each filter into a bool and caches the result in the context's
 * cache when there is one. The Not, Or and DeclaringType filters are handled here by calling back
 * into Evaluate for their children. All other filter kinds, plus the declaration check and the
 * lookup of the declaring type's context, are left to subclasses.
 */
using System.Threading;
using PostSharp.VisualStudio.Utils;
using Property2 = EnvDTE80.CodeProperty2;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.Settings;
using PostSharp.VisualStudio.Framework.QuickAction;
using PostSharp.Extensibility;
using System;
using System.Collections.Generic;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public abstract class QuickActionFilterEvaluator<T> 
        where T : QuickActionContext
    {
        /// <summary>
        /// Used alone for namespace declarations and as part of PlaceTargets; the value is kept as
        /// written.
        /// </summary>
        private const MulticastTargets NamespaceTarget = (MulticastTargets) 16384;

        /// <summary>
        /// Because the checks use a nonzero AND, a rule that accepts either the assembly or the
        /// namespace target is enough for a non-declaration context.
        /// </summary>
        private const MulticastTargets PlaceTargets = MulticastTargets.Assembly | NamespaceTarget;

        /// <summary>
        /// Cancellation is checked once here and again before each filter. The project check runs
        /// first, so an incompatible project rejects the rule before any code-model work is done.
        /// </summary>
        public virtual bool IsEligible( T context, IQuickActionRule rule, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if ( !this.IsProjectCompatible( context, rule ) )
                    return false;

                // Non-declaration (holder) contexts never reach IsEligibleImpl. For example, a
                // rule whose AcceptableTargets is Assembly gives a nonzero result against
                // PlaceTargets, so it goes on to the filters.
                if ( context.ContextKind != QuickActionContextKind.Declaration )
                {
                    // If it is a holder context, it must acceptable places other than declarations
                    if ( ( rule.AcceptableTargets & PlaceTargets ) == 0 )
                        return false;
                }
                else if ( context.CodeElement.Kind == CodeElementKind.Namespace )
                {
                    // Namespace can be declared too - they can contain implementations.
                    if ( ( rule.AcceptableTargets & NamespaceTarget ) == 0 )
                        return false;
                }
                else
                {
                    // Only declarations that are not namespaces reach the subclass check.
                    if ( !this.IsEligibleImpl( context, rule, cancellationToken ) )
                        return false;
                }

                // The rule's filters are ANDed for every context kind that got this far.
                if ( this.AreFiltersSatisfied( context, rule.Filters, cancellationToken ) )
                {
                    return true;
                }
                else
                {
                    // A filter failed
                    return false;
                }
            }
            catch ( TransientCodeModelException )
            {
                // A TransientCodeModelException makes the rule not eligible instead of escaping;
                // any other exception still propagates.
                TraceUtility.TraceInformation( "  TransientCodeModelException thrown - not eligible" );
                return false;
            }
        }

        /// <summary>
        /// The cache is keyed by the context and the filter, and a null result means the pair has
        /// not been evaluated yet. Composite filters call back into this method, so their
        /// children's results are cached as well.
        /// </summary>
        public bool Evaluate( T context, IQuickActionFilter filter, CancellationToken cancellationToken )
        {
            if ( context.Cache != null )
            {
                bool? cachedValue = context.Cache.GetFilterResult( context, filter );
                if ( cachedValue != null )
                    return cachedValue.Value;

                // On a cache miss, the value is computed once and stored, so a later call with the
                // same context and filter skips EvaluateImpl.
                bool value = this.EvaluateImpl( context, filter, cancellationToken );
                context.Cache.SetFilterResult( context, filter, value );
                return value;
            }
            else
                return this.EvaluateImpl( context, filter, cancellationToken );
        }

        private bool EvaluateImpl( T context, IQuickActionFilter filter, CancellationToken cancellationToken )
        {
            // Each filter is cast to the class that matches its Kind. If the Kind and the runtime
            // type disagree, the cast throws InvalidCastException, and an unlisted Kind throws
            // ArgumentOutOfRangeException.
            switch ( filter.Kind )
            {
                // A None filter always passes.
                case QuickActionFilterKind.None:
                    return true;

                case QuickActionFilterKind.BaseType:
                    return this.Evaluate( context, (BaseTypeFilter) filter, cancellationToken );

                case QuickActionFilterKind.CustomAttribute:
                    return this.Evaluate( context, (CustomAttributeFilter) filter, cancellationToken );

                case QuickActionFilterKind.FieldOrAutomaticProperty:
                    return this.Evaluate( context, (FieldOrAutomaticPropertyFilter) filter, cancellationToken );

                case QuickActionFilterKind.HasSetter:
                    return this.Evaluate( context, (HasSetterFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsBoundaryMember:
                    return this.Evaluate( context, (BoundaryMemberFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsOutParameter:
                    return this.Evaluate( context, (IsOutParameterFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsRefParameter:
                    return this.Evaluate( context, (IsRefParameterFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsStaticMember:
                    return this.Evaluate( context, (StaticMemberFilter) filter, cancellationToken );

                case QuickActionFilterKind.LocationType:
                    return this.Evaluate( context, (LocationTypeFilter) filter, cancellationToken );

                case QuickActionFilterKind.LocationBaseType:
                    return this.Evaluate( context, (LocationBaseTypeFilter) filter, cancellationToken );

                case QuickActionFilterKind.LocationName:
                    return this.Evaluate( context, (LocationNameFilter) filter, cancellationToken );

                case QuickActionFilterKind.LocationTypeIsReferenceType:
                    return this.Evaluate( context, (ReferenceTypeLocationFilter) filter, cancellationToken );

                // The Not, Or and DeclaringType cases go to the private overloads of this class;
                // every other case goes to an abstract overload.
                case QuickActionFilterKind.Not:
                    return this.Evaluate( context, (NegateFilter) filter, cancellationToken );

                case QuickActionFilterKind.Or:
                    return this.Evaluate( context, (OrFilter) filter, cancellationToken );

                case QuickActionFilterKind.ReturnTypeIsVoid:
                    return this.Evaluate( context, (VoidReturnTypeFilter) filter, cancellationToken );

                case QuickActionFilterKind.HasByRefParameter:
                    return this.Evaluate( context, (HasByRefParameter) filter, cancellationToken );

                case QuickActionFilterKind.DeclaringType:
                    return this.Evaluate( context, (DeclaringTypeFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsInterface:
                    return this.Evaluate( context, (IsInterfaceFilter) filter, cancellationToken );

                case QuickActionFilterKind.PropertyAccessor:
                    return this.Evaluate( context, (PropertyAccessorFilter) filter, cancellationToken );

                case QuickActionFilterKind.IsAbstract:
                    // This is the same instance call as the others, written without the "this."
                    // qualifier.
                    return Evaluate( context, (IsAbstractFilter) filter, cancellationToken );

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Called only for declaration contexts whose code element is not a namespace.
        /// </summary>
        protected abstract bool IsEligibleImpl( T context, IQuickActionRule rule, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, IsAbstractFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, BaseTypeFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, CustomAttributeFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, HasSetterFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, BoundaryMemberFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, IsOutParameterFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, IsRefParameterFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, StaticMemberFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, LocationTypeFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, LocationNameFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, LocationBaseTypeFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, ReferenceTypeLocationFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, VoidReturnTypeFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, HasByRefParameter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, IsInterfaceFilter filter, CancellationToken cancellationToken );

        protected abstract bool Evaluate( T context, PropertyAccessorFilter filter, CancellationToken cancellationToken );
        /// <summary>
        /// May return null when there is no declaring type; the DeclaringTypeFilter overload
        /// handles that case.
        /// </summary>
        protected abstract T GetDeclaringTypeContext( T context );

        /// <summary>
        /// Takes the base context type so it can be used without a T. The shared-project check
        /// comes before the null AcceptableProjects shortcut, so an unreferenced shared-project
        /// context is rejected even by a rule that accepts any project.
        /// </summary>
        public bool IsProjectCompatible( QuickActionContext context, IQuickActionRule rule )
        {
            // Discard unreferenced contexts in shared projects
            if ( IsUnreferencedSharedProjectContext( context ) )
                return false;

            // A null AcceptableProjects means the rule accepts any project.
            if ( rule.AcceptableProjects == null )
                return true;

            // When the two counts differ, some target project has no info, and the rule is
            // rejected rather than judged on partial data.
            if ( context.TargetProjects.Count != context.TargetProjectInfos.Count )
                return false;

            foreach ( var targetProjectInfo in context.TargetProjectInfos )
            {
                // A single UWP target project is enough to reject the rule.
                if ( targetProjectInfo.IsUwp )
                {
                    return false;
                }

                // Every target project must fit the rule's frameworks; the first one that does not
                // returns false.
                if ( !rule.AcceptableProjects.IsCompatible( targetProjectInfo.TargetFrameworks ) )
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsUnreferencedSharedProjectContext( QuickActionContext context )
        {
            // True only when there are no target projects and the kind is not None, so a None
            // context with zero projects passes this check.
            return context.TargetProjects.Count == 0 && context.ContextKind != QuickActionContextKind.None;
        }

        /// <summary>
        /// The filters are ANDed and evaluation stops at the first failure. An empty sequence
        /// yields true.
        /// </summary>
        protected bool AreFiltersSatisfied(
            T context,
            IEnumerable<IQuickActionFilter> filters,
            CancellationToken cancellationToken )
        {
            foreach ( var filter in filters )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( !Evaluate( context, filter, cancellationToken ) )
                    return false;
            }

            return true;
        }

        private bool Evaluate( T context, DeclaringTypeFilter filter, CancellationToken cancellationToken )
        {
            // Outside a declaration there is no declaring type to test, so this filter fails.
            if ( context.ContextKind != QuickActionContextKind.Declaration )
                return false;

            T declaringTypeContext = this.GetDeclaringTypeContext( context );

            if ( declaringTypeContext == null )
            {
                // With no declaring type, the filter passes unless it requires one. For example,
                // RequiresDeclaringType set to false gives true.
                return !filter.RequiresDeclaringType;
            }
            else
            {
                // The child filters run against the declaring type's context, not the member's,
                // and all of them must pass.
                foreach ( var childFilter in filter.Filters )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ( !this.Evaluate( declaringTypeContext, childFilter, cancellationToken ) )
                        return false;
                }

                return true;
            }
        }

        private bool Evaluate( T context, NegateFilter filter, CancellationToken cancellationToken )
        {
            // Negates the child's result, which may come from the cache. The NegateFilter's own
            // result is cached by the outer Evaluate.
            return !Evaluate( context, filter.Filter, cancellationToken );
        }

        private bool Evaluate( T context, OrFilter filter, CancellationToken cancellationToken )
        {
            // The first child that passes returns true. An empty list returns false.
            foreach ( var f in filter.Filters )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( Evaluate( context, f, cancellationToken ) )
                    return true;
            }

            return false;
        }
    }
}
