/*
 * Wraps a Roslyn symbol, plus an optional declaring syntax node and the workspace document it came
 * from, as an ICodeElement. The full name, the string-type check, the syntax identifier and the
 * language adapter are each computed on first access and then cached in a Lazy. Kind and the
 * identifier prefer the syntax node, handled through the language adapter, and fall back to the
 * symbol when no node was given. Child elements for reference-typed fields are built as new
 * instances that share this element's Document. Adding an attribute goes through the adapter
 * against the document's workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using IAttachable = PostSharp.Patterns.Model.IAttachable;
using PostSharp.VisualStudio.SinceVS140.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    [Immutable]
    internal sealed class RoslynCodeElement : ICodeElement, IAttachable
    {
        [Reference] private readonly ISymbol symbol;
        [Reference] private readonly SyntaxNode syntaxNode;
        /// <summary>
        /// Each Lazy is created once in the constructor with the default thread-safety mode, so
        /// concurrent first reads run the factory only once.
        /// </summary>
        [Reference] private readonly Lazy<string> fullName;
        [Reference] private readonly Lazy<bool> isString;
        [Reference] private readonly Lazy<SyntaxNodeIdentifier> syntaxNodeIdentifier;
        [Reference] private readonly Lazy<IRoslynLanguageAdapter> languageAdapter;

        [Reference]
        internal Document Document { get; private set; }

        /// <summary>
        /// Only symbol is required. A null syntaxNode makes Language and Kind come from the symbol
        /// and makes SyntaxNodeIdentifier null. Document is not checked here, but AddAttribute
        /// dereferences it.
        /// </summary>
        public RoslynCodeElement([Required] ISymbol symbol, SyntaxNode syntaxNode, Document document)
        {
            this.symbol = symbol;
            this.Document = document;
            this.syntaxNode = syntaxNode;
            this.fullName = new Lazy<string>(() => this.symbol.GetFullName());
            this.isString = new Lazy<bool>(this.IsStringCore);
            // The identifier factory reads LanguageAdapter, so the first identifier access also
            // builds the adapter.
            this.syntaxNodeIdentifier = new Lazy<SyntaxNodeIdentifier>(this.SyntaxNodeIdentifierFactory);
            this.languageAdapter = new Lazy<IRoslynLanguageAdapter>(this.LanguageAdapterFactory);
        }

        /// <summary>
        /// Only parameters, fields, properties and events carry a type here. A property of type
        /// string gives true, while a method symbol gives false even if it returns string.
        /// </summary>
        private bool IsStringCore()
        {
            ITypeSymbol typeSymbol;
            switch (this.symbol.Kind)
            {
                case SymbolKind.Parameter:
                    typeSymbol = ((IParameterSymbol) this.symbol).Type;
                    break;

                case SymbolKind.Field:
                    typeSymbol = ((IFieldSymbol) this.symbol).Type;
                    break;

                case SymbolKind.Property:
                    typeSymbol = ((IPropertySymbol) this.symbol).Type;
                    break;

                case SymbolKind.Event:
                    typeSymbol = ((IEventSymbol) this.symbol).Type;
                    break;

                default:
                    return false;
            }
            var isString = typeSymbol.SpecialType == SpecialType.System_String;
            return isString;
        }

        private IRoslynLanguageAdapter LanguageAdapterFactory()
        {
            return RoslynLanguageAdapterFactory.Create(this);
        }

        /// <summary>
        /// Without a syntax node there is nothing for the adapter to identify, so the cached value
        /// is null.
        /// </summary>
        private SyntaxNodeIdentifier SyntaxNodeIdentifierFactory()
        {
            if (this.syntaxNode != null)
            {
                return this.LanguageAdapter.GetIdentifier(this.syntaxNode);
            }
            else
            {
                return null;
            }
        }

        public string Language => this.syntaxNode != null ? this.syntaxNode.Language : this.symbol.Language;

        public IRoslynLanguageAdapter LanguageAdapter => this.languageAdapter.Value;

        public MulticastTargets DeclarationKind => RoslynMulticastComparer.ToMulticastTarget(this.symbol);

        public string FullName => this.fullName.Value;

        public SyntaxNodeIdentifier SyntaxNodeIdentifier => this.syntaxNodeIdentifier.Value;

        public bool IsString => this.isString.Value;

        public CodeElementKind Kind
        {
            get
            {
                // The node carries finer syntax detail than the symbol kind, so the adapter's
                // mapping wins when a node exists.
                if (this.syntaxNode != null)
                {
                    return this.LanguageAdapter.ToCodeElementKind(this.syntaxNode);
                }

                return ToCodeElementKind(this.symbol.Kind);
            }
        }

        public string Name => this.symbol.Name;

        /// <summary>
        /// Methods, fields, properties and events all collapse to Member. Any other kind, such as
        /// Parameter or Local, maps to Unknown.
        /// </summary>
        private static CodeElementKind ToCodeElementKind(SymbolKind kind)
        {
            switch (kind)
            {
                case SymbolKind.Event:
                case SymbolKind.Field:
                case SymbolKind.Method:
                case SymbolKind.Property:
                    return CodeElementKind.Member;

                case SymbolKind.NamedType:
                    return CodeElementKind.Type;

                case SymbolKind.Namespace:
                    return CodeElementKind.Namespace;

                default:
                    return CodeElementKind.Unknown;
            }
        }

        /// <summary>
        /// MetadataName keeps the generic arity suffix, so a generic attribute class appears as,
        /// for example, "Foo`1". ToArray makes the result a snapshot.
        /// </summary>
        public IEnumerable<string> GetCustomAttributeTypeNames()
        {
            return (from attribute in this.symbol.GetAttributes()
                select attribute.AttributeClass.MetadataName).ToArray();
        }

        /// <summary>
        /// Symbols that are not named types yield an empty sequence. For types, properties are
        /// reached only through a field's AssociatedSymbol, which is how backing fields point to
        /// their properties. Ordinary fields are added after the properties.
        /// </summary>
        public IEnumerable<ICodeElement> GetReferenceTypeFields()
        {
            var typeSymbol = this.symbol as INamedTypeSymbol;
            if (typeSymbol == null)
            {
                return Enumerable.Empty<ICodeElement>();
            }
            var members = typeSymbol.GetMembers();
            var propertyMembers = from @field in members.OfType<IFieldSymbol>()
                select @field.AssociatedSymbol
                into associatedSymbol
                where associatedSymbol is IPropertySymbol
                let property = (IPropertySymbol) associatedSymbol
                where !property.IsStatic && IsObjectReference(property.Type)
                select property;
            // Backing fields are excluded here because their properties were already collected
            // above, so no member appears twice.
            IEnumerable<ISymbol> fields = from @field in members.OfType<IFieldSymbol>()
                where !IsBackingField(@field) && !@field.IsStatic && IsObjectReference(@field.Type)
                             select @field;
            return propertyMembers.Concat(fields)
                                  .Select(member =>
                                  {
                                      // The syntax is taken only from a declaration in the same
                                      // file as this element's node. A member declared solely in
                                      // another partial file gets a null node and falls back to
                                      // symbol-based behaviour.
                                      var reference = member.DeclaringSyntaxReferences.FirstOrDefault(
                                          r => r.SyntaxTree.FilePath == this.syntaxNode.SyntaxTree.FilePath);
                                      var node = reference != null
                                          ? reference.GetSyntax()
                                          : null;

                                      return new RoslynCodeElement(member, node, this.Document);
                                  }).ToArray();
        }

        private static bool IsBackingField(IFieldSymbol field)
        {
            return field.AssociatedSymbol is IPropertySymbol;
        }

        /// <summary>
        /// String is excluded even though it is a reference type. For example, List&lt;int&gt;
        /// gives true, while int and string give false.
        /// </summary>
        private static bool IsObjectReference(ITypeSymbol type)
        {
            bool isString = type.SpecialType == SpecialType.System_String;
            return type.IsReferenceType && !isString;
        }

        public void AddAttribute(AttributeDescription attribute)
        {
            // The workspace is reached through Document.Project.Solution, so Document must be
            // non-null.
            this.LanguageAdapter.AddAttribute(this.Document.Project.Solution.Workspace, this, attribute);
        }

        public string DisplayName => this.symbol.ToDisplayString();

        /// <summary>
        /// Null when the symbol has no containing type, for example a top-level type or a
        /// namespace.
        /// </summary>
        public string DeclaringTypeDisplayName => this.symbol.ContainingType?.ToDisplayString();

        private string GetFullName()
        {
            return this.symbol.GetFullName();
        }
    }
}
