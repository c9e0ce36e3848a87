/*
 * Decides whether quick-action rules and filters apply to a Roslyn symbol, answering each filter
 * kind from the symbol, its syntax node and the language adapter held in a RoslynContext.
 * CreateContextAsync builds that context from a document's semantic model through the factory.
 * Callers holding only a general QuickActionContext go through IsEligibleAsync and
 * EvaluateFilterAsync, which cast it to RoslynContext and hand it to the base class. The typed
 * overloads return an already computed bool wrapped by ToValueTask, apart from the
 * custom-attribute filter. The location filters share GetLocationType, which maps fields,
 * properties and parameters to their declared type.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using Microsoft.CodeAnalysis;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    internal partial class RoslynQuickActionFilterEvaluator : QuickActionFilterEvaluator<RoslynContext>,
                                                      IQuickActionContextFilterEvaluator
    {
        private IWorkspaceService workspaceService;
        /// <summary>
        /// Awaited through GetValueAsync on every CreateContextAsync call; the factory it yields
        /// builds the RoslynContext.
        /// </summary>
        private AsyncRef<RoslynContextFactory> contextFactory;

        /// <summary>
        /// A rule is eligible only if both checks pass; the attribute comparison runs only once the
        /// target check has succeeded.
        /// </summary>
        protected override bool IsEligibleImpl(
            RoslynContext context,
            IQuickActionRule rule,
            CancellationToken cancellationToken)
        {
            // Target kinds are bit flags: an AND of zero means the declaration's kind shares no
            // flag with the rule's acceptable targets.
            if ((context.DeclarationKind & rule.AcceptableTargets) == 0)
            {
                TraceUtility.TraceInformation("    Invalid target.");
                return false;
            }

            if (!RoslynMulticastComparer.CompareAttributes(rule.AcceptableAttributes, context.Symbol))
            {
                TraceUtility.TraceInformation("     Invalid attributes.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fields always pass; properties pass only when the language adapter reports an automatic
        /// accessor; every other symbol fails.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            FieldOrAutomaticPropertyFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.Symbol.Kind == SymbolKind.Field)
            {
                return true.ToValueTask();
            }

            if (context.Symbol.Kind == SymbolKind.Property)
            {
                // The cast is backed by the Kind check just above.
                return context.LanguageAdapter.HasAutoAccessor((IPropertySymbol)context.Symbol, cancellationToken).ToValueTask();
            }

            return false.ToValueTask();
        }

        /// <summary>
        /// Counts as a boundary member when reachable outside its type's assembly-private surface
        /// as written here: public, protected internal or internal. Private, protected and private
        /// protected members fall through to the explicit-interface check.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            BoundaryMemberFilter filter,
            CancellationToken cancellationToken)
        {

            switch (context.Symbol.DeclaredAccessibility)
            {
                case Accessibility.Public:
                case Accessibility.ProtectedOrInternal:
                case Accessibility.Internal:
                    return true.ToValueTask();
            }

            // Example: a private method that explicitly implements an interface method still
            // passes, because ExplicitInterfaceImplementations is non-empty.
            if (context.Symbol is IMethodSymbol method && method.ExplicitInterfaceImplementations.Any())
                return true.ToValueTask();

            return false.ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            StaticMemberFilter filter,
            CancellationToken cancellationToken)
        {
            return context.Symbol.IsStatic.ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            ReferenceTypeLocationFilter filter,
            CancellationToken cancellationToken)
        {
            // Methods, types and other symbols with no location type make the filter fail.
            var locationType = GetLocationType(context.Symbol);
            if (locationType == null)
                return false.ToValueTask();

            return locationType.IsReferenceType.ToValueTask();
        }

        /// <summary>
        /// Returns the declared type of a field, property or parameter, and null for any other
        /// symbol; every caller treats null as a failed filter.
        /// </summary>
        private static ITypeSymbol GetLocationType(ISymbol member)
        {
            switch (member)
            {
                case IFieldSymbol fieldSymbol:
                    return fieldSymbol.Type;

                case IPropertySymbol propertySymbol:
                    return propertySymbol.Type;

                case IParameterSymbol parameterSymbol:
                    return parameterSymbol.Type;

                default:
                    return null;
            }
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            HasByRefParameter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.Symbol is IMethodSymbol method))
                return false.ToValueTask();

            // Any non-None RefKind counts, so ref, out and in parameters all match; a method with
            // no parameters fails.
            foreach (var parameter in method.Parameters)
                if (parameter.RefKind != RefKind.None)
                    return true.ToValueTask();

            return false.ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            VoidReturnTypeFilter filter,
            CancellationToken cancellationToken)
        {
            // Non-method symbols always fail, even though they have no return type to test.
            if (context.Symbol is IMethodSymbol method)
                return method.ReturnsVoid.ToValueTask();

            return false.ToValueTask();
        }

        /// <summary>
        /// Matches the location type by a namespace-qualified metadata name against filter.Types.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            LocationTypeFilter filter,
            CancellationToken cancellationToken)
        {
            var locationType = GetLocationType(context.Symbol);

            if (locationType == null)
                return false.ToValueTask();

            // Types whose ContainingNamespace is null fail before the name is built.
            if (locationType.ContainingNamespace == null)
                return false.ToValueTask();

            // Example: a field of type List<int> yields "System.Collections.Generic.List`1", since
            // MetadataName carries the generic arity; a nested type's containing type is not part
            // of the string.
            return filter.Types.Contains(locationType.ContainingNamespace + "." + locationType.MetadataName).ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            LocationBaseTypeFilter filter,
            CancellationToken cancellationToken)
        {
            var locationType = GetLocationType(context.Symbol);

            if (locationType == null)
            {
                return false.ToValueTask();
            }

            // Inheritance is passed as true here, while BaseTypeFilter passes filter.Inherited
            // instead.
            return IsAssignableTo(locationType, filter.Types, true).ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
                    RoslynContext context,
                    LocationNameFilter filter,
                    CancellationToken cancellationToken)
        {
            // Only fields, parameters and properties are compared by simple name, with an exact
            // Contains lookup in filter.Names.
            switch (context.Symbol.Kind)
            {

                case SymbolKind.Field:
                case SymbolKind.Parameter:
                case SymbolKind.Property:
                    var name = context.Symbol.Name;
                    return filter.Names.Contains(name).ToValueTask();

                default:
                    return false.ToValueTask();

            }
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            IsOutParameterFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.Symbol is IParameterSymbol parameterSymbol))
                return false.ToValueTask();

            // Only out parameters match; ref and in parameters do not.
            return (parameterSymbol.RefKind == RefKind.Out).ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            IsRefParameterFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.Symbol is IParameterSymbol parameterSymbol))
                return false.ToValueTask();

            // Only ref parameters match; out and in parameters do not.
            return (parameterSymbol.RefKind == RefKind.Ref).ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            HasSetterFilter filter,
            CancellationToken cancellationToken)
        {
            // A property needs a SetMethod; fields and parameters always count as having a setter,
            // whether readonly or not.
            switch (context.Symbol)
            {
                case IPropertySymbol propertySymbol:
                    return (propertySymbol.SetMethod != null).ToValueTask();
                case IFieldSymbol _:
                case IParameterSymbol _:
                    return true.ToValueTask();
                default:
                    return false.ToValueTask();
            }
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            CustomAttributeFilter filter,
            CancellationToken cancellationToken)
        {
            // Attribute checks apply only to declaration contexts; any other context kind fails
            // outright.
            if (context.ContextKind != QuickActionContextKind.Declaration)
                return false.ToValueTask();
            return CheckCustomAttributesAsync(context.Symbol, filter, context, cancellationToken);
        }

        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsInterfaceFilter filter, CancellationToken cancellationToken)
        {
            // Decided from the syntax node by the language adapter, not from the symbol.
            return context.LanguageAdapter.IsInterface(context.SyntaxNode).ToValueTask();
        }

        /// <summary>
        /// Maps an assembly to the project target that produced it, using the active target's
        /// resolved references keyed by the assembly's simple name; returns default when the
        /// project, the active target or its reference map is missing, or the name is absent.
        /// </summary>
        private PsProjectTargetId FindProjectId(IAssemblySymbol assembly, RoslynContext context)
        {
            if (context.Project == null)
                return default;

            var activeTarget = context.Project.ActiveProjectTarget;

            if (activeTarget?.ResolvedAssemblyReferences == null)
                return default;

            if (activeTarget.ResolvedAssemblyReferences.TryGetValue(assembly.Identity.Name, out var resolvedReference))
            {
                return resolvedReference.ProjectId;
            }

            return default;
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            BaseTypeFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.Symbol is ITypeSymbol typeSymbol))
                return false.ToValueTask();

            // Only type symbols can match; filter.Inherited decides whether inherited base types
            // count.
            return IsAssignableTo(typeSymbol, filter.BaseTypes, filter.Inherited).ToValueTask();
        }

        /// <summary>
        /// Returns null, with a trace warning, when symbol, node or document is missing; otherwise
        /// the semantic model is awaited first because the factory needs it to build the context.
        /// </summary>
        internal async Task<QuickActionContext> CreateContextAsync(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            Document document,
            CancellationToken cancellationToken,
            QuickActionEvaluationCache cache)
        {
            if (symbol == null || syntaxNode == null || document == null)
            {
                TraceUtility.TraceWarning("Not enough information provided for new quick action filter evaluation context.");
                return null;
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);

            return (await this.contextFactory.GetValueAsync(cancellationToken)).CreateContext(symbol, syntaxNode, semanticModel, document, cache);
        }

        /// <summary>
        /// The cast means a context not created as RoslynContext throws InvalidCastException
        /// instead of returning false.
        /// </summary>
        ValueTask<bool> IQuickActionContextFilterEvaluator.IsEligibleAsync(QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken)
        {
            return this.IsEligibleAsync((RoslynContext)context, rule, cancellationToken);
        }

        public ValueTask<bool> EvaluateFilterAsync(QuickActionContext context, IQuickActionFilter filter, CancellationToken cancellationToken)
        {
            // Calls the base class's general EvaluateAsync with the cast context, the same cast
            // rule as IsEligibleAsync.
            return base.EvaluateAsync((RoslynContext)context, filter, cancellationToken);
        }

        protected override ValueTask<bool> EvaluateAsync(
            RoslynContext context,
            PropertyAccessorFilter filter, 
            CancellationToken cancellationToken)
        {
            if (!(context.Symbol is IMethodSymbol methodSymbol))
                return false.ToValueTask();

            // Only property get and set accessors match; event add and remove accessors and
            // ordinary methods do not.
            switch (methodSymbol.MethodKind)
            {
                case MethodKind.PropertyGet:
                case MethodKind.PropertySet:
                    return true.ToValueTask();

                default:
                    return false.ToValueTask();
            }
        }

        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsAbstractFilter filter, CancellationToken cancellationToken)
        {
            return context.Symbol.IsAbstract.ToValueTask();
        }
    }
}
