/*
 * Answers quick-action filter questions against Roslyn symbols. For a RoslynContext, which carries
 * a symbol, its syntax node, a semantic model and a language adapter, each Evaluate overload tests
 * one filter kind. Most overloads return false when the symbol is of a kind the filter does not
 * apply to. IsEligibleImpl screens a rule by declaration kind and attributes. CreateContext and
 * GetDeclaringTypeContext build contexts through the shared RoslynContextFactory.
 * Vs14AddAspectService hands the check and the creation of a context at the caret to that same
 * factory.
 */
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using Microsoft.CodeAnalysis;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services
{    
    /// <summary>
    /// Exported both as its own type and as IQuickActionContextFilterEvaluator; calls made through
    /// the interface cast the incoming context to RoslynContext, so a context of any other type
    /// throws InvalidCastException.
    /// </summary>
    [Export]
    [PostSharp.Patterns.Threading.Immutable]
    [Export( typeof( IQuickActionContextFilterEvaluator ) )]
    internal class RoslynQuickActionFilterEvaluator : VisualStudio.Services.QuickAction.QuickActionFilterEvaluator<RoslynContext>, IQuickActionContextFilterEvaluator
    {
        [Reference] private readonly Lazy<IModelService> modelService;
        [Reference] private readonly Lazy<IQuickActionContextProjectTable> projectTable;
        /// <summary>
        /// Builds every RoslynContext this class returns, both from a document and for a containing
        /// type.
        /// </summary>
        [Reference] private readonly RoslynContextFactory contextFactory;

        protected RoslynQuickActionFilterEvaluator( Lazy<IModelService> modelService, Lazy<IQuickActionContextProjectTable> projectTable, RoslynContextFactory contextFactory )
        {
            this.modelService = modelService;
            this.projectTable = projectTable;
            this.contextFactory = contextFactory;
        }

        /// <summary>
        /// Both checks must pass. DeclarationKind and AcceptableTargets are combined as bit flags,
        /// so a field context tested against a rule that accepts only methods gives zero and is
        /// rejected before attributes are looked at.
        /// </summary>
        protected override bool IsEligibleImpl( RoslynContext context, IQuickActionRule rule, CancellationToken cancellationToken )
        {
            if (( context.DeclarationKind & rule.AcceptableTargets ) == 0)
            {
                return false;
            }

            // The rule's attribute conditions are matched against the symbol by
            // RoslynMulticastComparer; a mismatch rejects the rule.
            if (!RoslynMulticastComparer.CompareAttributes( rule.AcceptableAttributes, context.Symbol ))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any field passes. A property passes only when the language adapter reports an auto
        /// accessor. Methods, parameters and every other kind fail.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken )
        {
            if (context.Symbol.Kind == SymbolKind.Field)
            {
                return true;
            }

            if (context.Symbol.Kind == SymbolKind.Property && context.LanguageAdapter.HasAutoAccessor( (IPropertySymbol) context.Symbol, cancellationToken ))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Public, internal and protected internal members count as boundary members. Protected,
        /// private and private protected ones fail unless they are methods that explicitly
        /// implement an interface member, such as void IDisposable.Dispose(), which is private yet
        /// reachable through the interface.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, BoundaryMemberFilter filter, CancellationToken cancellationToken )
        {
            switch (context.Symbol.DeclaredAccessibility)
            {
                case Accessibility.Public:
                case Accessibility.Internal:
                case Accessibility.ProtectedOrInternal:
                    return true;
            }

            if (context.Symbol is IMethodSymbol method && method.ExplicitInterfaceImplementations.Any())
            {
                return true;
            }

            return false;
        }

        protected override bool Evaluate( RoslynContext context, StaticMemberFilter filter, CancellationToken cancellationToken )
        {
            return context.Symbol.IsStatic;
        }

        /// <summary>
        /// Symbols without a location type, such as methods or types, fail; the rest pass when
        /// their declared type is a reference type.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, ReferenceTypeLocationFilter filter, CancellationToken cancellationToken )
        {
            ITypeSymbol locationType = GetLocationType( context.Symbol );
            if (locationType == null)
            {
                return false;
            }

            return locationType.IsReferenceType;
        }

        /// <summary>
        /// Returns the declared type of a field, property or parameter, and null for any other
        /// symbol, which the callers treat as a failed filter.
        /// </summary>
        private static ITypeSymbol GetLocationType( ISymbol member )
        {
            if (member is IFieldSymbol field)
            {
                return field.Type;
            }

            if (member is IPropertySymbol property)
            {
                return property.Type;
            }

            if (member is IParameterSymbol parameter)
            {
                return parameter.Type;
            }

            return null;
        }

        /// <summary>
        /// Any parameter whose RefKind is not None counts, so ref, out and in parameters all match.
        /// A method with no parameters, or a symbol that is not a method, fails.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, HasByRefParameter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is IMethodSymbol method ))
            {
                return false;
            }

            foreach (IParameterSymbol parameter in method.Parameters)
            {
                if (parameter.RefKind != RefKind.None)
                {
                    return true;
                }
            }

            return false;
        }

        protected override bool Evaluate( RoslynContext context, VoidReturnTypeFilter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is IMethodSymbol method ))
            {
                return false;
            }

            return method.ReturnsVoid;
        }

        /// <summary>
        /// The location type is matched by namespace plus metadata name, so List&lt;int&gt; in
        /// System.Collections.Generic is looked up as "System.Collections.Generic.List`1", with the
        /// generic arity suffix and without type arguments.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, LocationTypeFilter filter, CancellationToken cancellationToken )
        {
            ITypeSymbol locationType = GetLocationType( context.Symbol );
            if (locationType == null)
            {
                return false;
            }

            // Types with no containing namespace cannot form that name and fail.
            if (locationType.ContainingNamespace == null)
            {
                return false;
            }

            // A nested type is named only by its namespace and its own name; its outer type is
            // left out.
            return filter.Types.Contains( $"{locationType.ContainingNamespace.ToString()}.{locationType.MetadataName}" );
        }

        /// <summary>
        /// Unlike BaseTypeFilter, which takes the inherited flag from the filter, this always
        /// passes true as the third argument of IsAssignableTo.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, LocationBaseTypeFilter filter, CancellationToken cancellationToken )
        {
            ITypeSymbol locationType = GetLocationType( context.Symbol );
            if (locationType == null)
            {
                return false;
            }

            return IsAssignableTo( locationType, filter.Types, true );
        }

        /// <summary>
        /// Only fields, parameters and properties have a name to test; the name must appear in
        /// filter.Names as given.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, LocationNameFilter filter, CancellationToken cancellationToken )
        {
            string name;

            switch (context.Symbol.Kind)
            {
                case SymbolKind.Field:
                case SymbolKind.Parameter:
                case SymbolKind.Property:
                    name = context.Symbol.Name;
                    break;

                default:
                    return false;
            }

            return filter.Names.Contains( name );
        }

        /// <summary>
        /// An out parameter matches here; a ref or in parameter does not.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, IsOutParameterFilter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is IParameterSymbol p ))
            {
                return false;
            }

            return p.RefKind == RefKind.Out;
        }

        /// <summary>
        /// Only a ref parameter matches, so out and in parameters fail here.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, IsRefParameterFilter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is IParameterSymbol p ))
            {
                return false;
            }

            return p.RefKind == RefKind.Ref;
        }

        /// <summary>
        /// A property needs a set accessor. Any field, even a readonly one, and any parameter count
        /// as having a setter. Every other kind fails.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, HasSetterFilter filter, CancellationToken cancellationToken )
        {
            if (context.Symbol is IPropertySymbol property)
            {
                return property.SetMethod != null;
            }

            if (context.Symbol is IFieldSymbol)
            {
                return true;
            }

            if (context.Symbol is IParameterSymbol)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Custom attributes are checked only when the context kind is Member; every other kind of
        /// context fails without looking at attributes.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, CustomAttributeFilter filter, CancellationToken cancellationToken )
        {
            if (context.ContextKind != QuickActionContextKind.Member)
            {
                return false;
            }

            return CheckCustomAttributes( context.Symbol, filter, cancellationToken );
        }

        /// <summary>
        /// Decided from the syntax node by the language adapter rather than from the symbol.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, IsInterfaceFilter filter, CancellationToken cancellationToken )
        {
            return context.LanguageAdapter.IsInterface( context.SyntaxNode );
        }

        /// <summary>
        /// Returns null for symbols with no containing type, or whose container is not a named
        /// type. For a partial type it picks the declaration in the same file as the current node,
        /// so a member in B.cs gets the part declared in B.cs. When no part shares that file, it
        /// returns null.
        /// </summary>
        protected override RoslynContext GetDeclaringTypeContext( RoslynContext context )
        {
            if (context.Symbol.ContainingType == null || context.Symbol.ContainingType.Kind != SymbolKind.NamedType)
            {
                return null;
            }

            var syntaxReference = context.Symbol.ContainingType.DeclaringSyntaxReferences.FirstOrDefault( r => r.SyntaxTree.FilePath == context.SyntaxNode.SyntaxTree.FilePath );
            if (syntaxReference == null)
            {
                return null;
            }

            // Reuses the current semantic model and cache, so the new context shares cached
            // results with the member's context.
            return this.contextFactory.CreateContext( context.Symbol.ContainingType, context.SemanticModel, syntaxReference.GetSyntax(), context.Cache );
        }

        protected override bool Evaluate( RoslynContext context, BaseTypeFilter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is ITypeSymbol type ))
            {
                return false;
            }

            return IsAssignableTo( type, filter.BaseTypes, filter.Inherited );
        }

        /// <summary>
        /// A null symbol, syntax node or document is logged as a warning and gives null. Otherwise
        /// the semantic model is awaited with the caller's token before the factory builds the
        /// context.
        /// </summary>
        internal async Task<QuickActionContext> CreateContext(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            Document document,
            CancellationToken cancellationToken,
            QuickActionEvaluationCache cache )
        {
            if (symbol == null || syntaxNode == null || document == null)
            {
                TraceUtility.TraceWarning( "Not enough information provided for new quick action filter evaluation context." );
                return null;
            }

            var semanticModel = await document.GetSemanticModelAsync( cancellationToken );

            return this.contextFactory.CreateContext( symbol, syntaxNode, semanticModel, document, cache );
        }

        /// <summary>
        /// The interface member forwards to the base IsEligible after casting the context to
        /// RoslynContext.
        /// </summary>
        bool IQuickActionContextFilterEvaluator.IsEligible( QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken )
            => this.IsEligible( (RoslynContext)context, rule, cancellationToken );

        /// <summary>
        /// Only property get and set accessors match. Ordinary methods and event accessors fail, as
        /// do symbols that are not methods.
        /// </summary>
        protected override bool Evaluate( RoslynContext context, PropertyAccessorFilter filter, CancellationToken cancellationToken )
        {
            if (!( context.Symbol is IMethodSymbol method ))
            {
                return false;
            }

            if (method.MethodKind == MethodKind.PropertyGet || method.MethodKind == MethodKind.PropertySet)
            {
                return true;
            }

            return false;
        }

        protected override bool Evaluate( RoslynContext context, IsAbstractFilter filter, CancellationToken cancellationToken )
        {
            return context.Symbol.IsAbstract;
        }
    }

    /// <summary>
    /// Both members work from the current caret position through the factory: CanAddAspect checks
    /// synchronously whether a context can be built, and CreateQuickActionContextAsync builds it
    /// with the given cache.
    /// </summary>
    [Export(typeof(IAddAspectService))]
    [PostSharp.Patterns.Threading.Immutable]
    internal class Vs14AddAspectService : AddAspectService
    {
        [Reference]
        private readonly RoslynContextFactory contextFactory;

        public override bool CanAddAspect()
        {
            return contextFactory.CanCreateForCurrentCaretPosition();
        }

        public override async Task<QuickActionContext> CreateQuickActionContextAsync( QuickActionEvaluationCache cache, CancellationToken cancellationToken )
        {
            return await contextFactory.CreateForCurrentCaretPosition( cache, cancellationToken );
        }
    }
}
