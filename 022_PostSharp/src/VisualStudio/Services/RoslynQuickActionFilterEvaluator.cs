/*
 * Decides whether a quick-action rule and its filters apply to a Roslyn symbol context, answering
 * each filter type with its own EvaluateAsync overload over the symbol, its syntax node or its
 * language adapter. Callers go through the interface members, which cast the general
 * QuickActionContext to RoslynContext and hand it to the base class. Most filters answer at once
 * and wrap a bool in a ValueTask. The custom-attribute filter is the one that awaits: it maps the
 * type to its project in the PostSharp workspace and walks up the base-type chain.
 * CreateContextAsync builds the contexts that these methods later read.
 */
namespace PostSharp.VisualStudio.Services
{
    using PostSharp.Settings.Utilities.ValueTaskConversion;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Model.ProjectSystem;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.Services.QuickAction.Filters;
    using System.Collections.Immutable;
    using Microsoft.CodeAnalysis;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Locator;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using PostSharp.Settings;
    using SymbolKind = Microsoft.CodeAnalysis.SymbolKind;

    [Immutable]
    internal class RoslynQuickActionFilterEvaluator : QuickActionFilterEvaluator<RoslynContext>, IQuickActionContextFilterEvaluator
    {
        /// <summary>
        /// Read by CheckCustomAttributesAsync and FindProjectId to reach the solution and its
        /// project targets; a null Solution makes the custom-attribute filter fail instead of
        /// throwing.
        /// </summary>
        private IPostSharpWorkspace PostSharpWorkspace { get; set; }

        /// <summary>
        /// Awaited on each CreateContextAsync call, so the factory can arrive later than the
        /// evaluator itself.
        /// </summary>
        private AsyncRef<RoslynContextFactory> ContextFactory { get; set; }

        /// <summary>
        /// A rule fits only when two checks pass. First, the context's DeclarationKind must share
        /// at least one bit with the rule's AcceptableTargets; a bitwise AND of 0 means no overlap.
        /// Second, the symbol's attributes must satisfy AcceptableAttributes. The first failing
        /// check is traced and ends the test.
        /// </summary>
        protected override bool IsEligibleImpl(RoslynContext context, IQuickActionRule rule, CancellationToken cancellationToken)
        {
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
        /// Every field passes. A property passes only when the language adapter reports an
        /// automatic accessor. Methods, parameters, types and all other symbol kinds fail.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken)
        {
            if (context.Symbol.Kind == SymbolKind.Field)
            {
                return true.ToValueTask();
            }
            else if (context.Symbol.Kind == SymbolKind.Property)
            {
                return context.LanguageAdapter.HasAutoAccessor((IPropertySymbol)context.Symbol, cancellationToken).ToValueTask();
            }
            else
            {
                return false.ToValueTask();
            }
        }

        /// <summary>
        /// Internal, protected internal (ProtectedOrFriend) and public members count as boundary.
        /// Private, protected and private protected members fail, with one exception: a method that
        /// explicitly implements an interface member passes.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, BoundaryMemberFilter filter, CancellationToken cancellationToken)
        {
            switch (context.Symbol.DeclaredAccessibility)
            {
                case Accessibility.Internal:
                case Accessibility.ProtectedOrFriend:
                case Accessibility.Public:
                    return true.ToValueTask();

                default:
                    if (context.Symbol is IMethodSymbol method
                        && method.ExplicitInterfaceImplementations.Any())
                    {
                        // Explicit interface methods must be boundary.
                        return true.ToValueTask();
                    }

                    return false.ToValueTask();
            }
        }

        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, StaticMemberFilter filter, CancellationToken cancellationToken)
        {
            return context.Symbol.IsStatic.ToValueTask();
        }

        /// <summary>
        /// Fails for symbols that have no location type, such as methods or types, since
        /// GetLocationType returns null for them.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, ReferenceTypeLocationFilter filter, CancellationToken cancellationToken)
        {
            var t = GetLocationType(context.Symbol);
            if (t == null)
            {
                return false.ToValueTask();
            }

            return t.IsReferenceType.ToValueTask();
        }

        /// <summary>
        /// Only fields, properties and parameters have a location type. Every caller treats the
        /// null returned for other symbols as a failed filter.
        /// </summary>
        private static ITypeSymbol GetLocationType(ISymbol member)
        {
            switch (member)
            {
                case IFieldSymbol field:
                    return field.Type;

                case IPropertySymbol property:
                    return property.Type;

                case IParameterSymbol parameter:
                    return parameter.Type;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Any parameter whose RefKind is not None makes this pass, which covers ref, out and in
        /// parameters. Symbols that are not methods fail.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, HasByRefParameter filter, CancellationToken cancellationToken)
        {
            var method = context.Symbol as IMethodSymbol;
            if (method == null)
            {
                return false.ToValueTask();
            }

            foreach (var parameter in method.Parameters)
            {
                if (parameter.RefKind != RefKind.None)
                {
                    return true.ToValueTask();
                }
            }

            return false.ToValueTask();
        }

        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, VoidReturnTypeFilter filter, CancellationToken cancellationToken)
        {
            var method = context.Symbol as IMethodSymbol;
            if (method == null)
            {
                return false.ToValueTask();
            }

            return method.ReturnsVoid.ToValueTask();
        }

        /// <summary>
        /// Builds the key from the namespace plus the MetadataName, which keeps the generic arity
        /// and drops the type arguments. For example, a field of type List&lt;int&gt; gives
        /// "System.Collections.Generic.List`1", so the entries in filter.Types must use that form.
        /// Types with no containing namespace fail before the lookup.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, LocationTypeFilter filter, CancellationToken cancellationToken)
        {
            var t = GetLocationType(context.Symbol);
            if (t == null)
            {
                return false.ToValueTask();
            }

            if (t.ContainingNamespace == null)
            {
                return false.ToValueTask();
            }

            return filter.Types.Contains($"{t.ContainingNamespace}.{t.MetadataName}").ToValueTask();
        }

        /// <summary>
        /// Passes true as the third argument of IsAssignableTo, while BaseTypeFilter passes
        /// filter.Inherited in that place.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, LocationBaseTypeFilter filter, CancellationToken cancellationToken)
        {
            var t = GetLocationType(context.Symbol);
            if (t == null)
            {
                return false.ToValueTask();
            }

            return IsAssignableTo(t, filter.Types, true).ToValueTask();
        }

        /// <summary>
        /// Only fields, parameters and properties are matched by their simple name; any other
        /// symbol kind fails.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, LocationNameFilter filter, CancellationToken cancellationToken)
        {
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

        /// <summary>
        /// Only parameters declared out pass; ref and in parameters fail here.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsOutParameterFilter filter, CancellationToken cancellationToken)
        {
            if (context.Symbol is not IParameterSymbol p)
            {
                return false.ToValueTask();
            }

            return (p.RefKind == RefKind.Out).ToValueTask();
        }

        /// <summary>
        /// Only parameters declared ref pass; out and in parameters fail here.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsRefParameterFilter filter, CancellationToken cancellationToken)
        {
            if (context.Symbol is not IParameterSymbol p)
            {
                return false.ToValueTask();
            }

            return (p.RefKind == RefKind.Ref).ToValueTask();
        }

        /// <summary>
        /// A property needs a set accessor to pass. Every field, readonly ones included, and every
        /// parameter pass without any further check.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, HasSetterFilter filter, CancellationToken cancellationToken)
        {
            var symbol = context.Symbol;

            switch (symbol)
            {
                case IPropertySymbol property:
                    return (property.SetMethod != null).ToValueTask();

                case IFieldSymbol:
                case IParameterSymbol:
                    return true.ToValueTask();

                default:
                    return false.ToValueTask();
            }
        }

        /// <summary>
        /// Only declaration contexts are inspected; every other context kind fails at once.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, CustomAttributeFilter filter, CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false.ToValueTask();
            }
            return CheckCustomAttributesAsync(context.Symbol, filter, context, cancellationToken);
        }

        /// <summary>
        /// Answers from the syntax node rather than from the symbol.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsInterfaceFilter filter, CancellationToken cancellationToken)
        {
            return context.LanguageAdapter.IsInterface(context.SyntaxNode).ToValueTask();
        }

        /// <summary>
        /// Checks one type and then moves to its base type through recursion. It first looks at the
        /// type's Roslyn attributes, then at the aspects in the PostSharp model of that type. If
        /// neither matches, it repeats on the base type. Any failed resolution step returns false,
        /// and the bases above that type are then not checked.
        /// </summary>
        async ValueTask<bool> CheckCustomAttributesAsync(ISymbol symbol, CustomAttributeFilter filter, RoslynContext context, CancellationToken cancellationToken)
        {
            if (symbol is not INamedTypeSymbol t)
            {
                return false;
            }

            // Looks one level up. A filter entry X matches when the type carries an attribute
            // whose class is itself marked with an attribute whose MetadataName is X. MetadataName
            // is a simple name without namespace, unlike the FullName used in the aspect check
            // below.
            if (t.GetAttributes().Any(a => a.AttributeClass?.GetAttributes().Any(
                    x => filter.CustomAttributes.Contains(x.AttributeClass?.MetadataName)) == true))
            {
                return true;
            }

            // Resolve the symbol to the PostSharp class.

            if (context.Document is not { } document)
            {
                // FindProjectId reads context.Document.Project, so a context without a document
                // has to stop here.
                return false;
            }

            if (PostSharpWorkspace.Solution is not { } solution)
            {
                return false;
            }

            var assembly = t.ContainingAssembly;

            if (assembly == null)
            {
                return false;
            }

            // Maps the assembly that declares the type to a project id. A default value means the
            // assembly is not a resolved reference of the current project.
            var projectId = this.FindProjectId(assembly, context);

            if (projectId == default)
            {
                return false;
            }

            var psProject = await solution.GetProjectAdapterAsync(projectId, cancellationToken);

            // Looks up the PostSharp model of the Roslyn type in the compilation of the project
            // that declares it. A null result means that compilation has no model for the type.
            var psType = await psProject.Compilation.GetAsync(t);

            if (psType == null)
            {
                return false;
            }

            // Checks for attributes in the PostSharp model.

            if (psType.Aspects.Any(reference => reference.AdviceDeclaration != null && filter.CustomAttributes.Contains(reference.AdviceDeclaration.FullName)))
            {
                return true;
            }

            // Neither check matched on this type, so the search climbs to the base type. The
            // recursion ends when BaseType is null, which happens at System.Object and for
            // interfaces.
            if (t.BaseType == null)
            {
                return false;
            }

            return await this.CheckCustomAttributesAsync(t.BaseType, filter, context, cancellationToken);
        }

        /// <summary>
        /// Starts from the project of the context's document, then looks up the assembly by its
        /// simple identity name among that project's resolved references. It returns default when
        /// either the project or the reference is absent.
        /// </summary>
        private PsProjectTargetId FindProjectId(IAssemblySymbol assembly, RoslynContext context)
        {
            var currentProject = this.PostSharpWorkspace.Solution?.ProjectTargetsByRoslynId[context.Document.Project.Id];

            if (currentProject?.ResolvedAssemblyReferences == null)
            {
                return default;
            }

            if (currentProject.ResolvedAssemblyReferences.TryGetValue(assembly.Identity.Name, out var reference))
            {
                return reference.ProjectId;
            }

            return default;
        }

        /// <summary>
        /// Only type symbols can pass. filter.Inherited decides how IsAssignableTo treats the
        /// inheritance chain.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, BaseTypeFilter filter, CancellationToken cancellationToken)
        {
            var t = context.Symbol as ITypeSymbol;
            if (t == null)
            {
                return false.ToValueTask();
            }

            return IsAssignableTo(t, filter.BaseTypes, filter.Inherited).ToValueTask();
        }

        /// <summary>
        /// Returns null, after a trace warning, when the symbol, the syntax node or the document is
        /// missing, so callers must handle a null context. Otherwise it awaits the semantic model,
        /// then the factory, and passes all inputs along with the cache.
        /// </summary>
        internal async Task<QuickActionContext> CreateContextAsync(
            ISymbol? symbol,
            SyntaxNode? syntaxNode,
            Document? document,
            CancellationToken cancellationToken,
            QuickActionEvaluationCache cache)
        {
            if (symbol == null || syntaxNode == null || document == null)
            {
                TraceUtility.TraceWarning("Not enough information provided for new quick action filter evaluation context.");
                return null;
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            var factory = await this.ContextFactory.GetValueAsync(cancellationToken);

            return factory.CreateContext(symbol, syntaxNode, semanticModel, document, cache);
        }

        /// <summary>
        /// Casts without checking, so a context from another evaluator throws InvalidCastException.
        /// </summary>
        ValueTask<bool> IQuickActionContextFilterEvaluator.IsEligibleAsync(QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken)
            => this.IsEligibleAsync((RoslynContext)context, rule, cancellationToken);

        /// <summary>
        /// Same cast as above; the base class then picks the matching EvaluateAsync overload for
        /// the filter.
        /// </summary>
        public ValueTask<bool> EvaluateFilterAsync(QuickActionContext context, IQuickActionFilter filter, CancellationToken cancellationToken)
            => this.EvaluateAsync((RoslynContext)context, filter, cancellationToken);

        /// <summary>
        /// Only property getter and setter methods pass; ordinary methods and all non-method
        /// symbols fail.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, PropertyAccessorFilter filter, CancellationToken cancellationToken)
        {
            if (context.Symbol is not IMethodSymbol method)
            {
                return false.ToValueTask();
            }

            switch (method.MethodKind)
            {
                case MethodKind.PropertyGet:
                case MethodKind.PropertySet:
                    return true.ToValueTask();

                default:
                    return false.ToValueTask();
            }
        }

        /// <summary>
        /// Reports the symbol's own abstract flag for every symbol kind.
        /// </summary>
        protected override ValueTask<bool> EvaluateAsync(RoslynContext context, IsAbstractFilter filter, CancellationToken cancellationToken) =>
            context.Symbol.IsAbstract.ToValueTask();
    }
}
