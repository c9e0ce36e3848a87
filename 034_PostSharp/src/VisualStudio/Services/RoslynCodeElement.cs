using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Default implementation of the <see cref="ICodeElement"/> interface based on Roslyn.
    /// </summary>
    [Immutable]
    internal sealed partial class RoslynCodeElement : ICodeElement
    {

        [Reference] private readonly Lazy<string> fullName;
        [Reference] private readonly Lazy<bool> isString;
        [Reference] private readonly SyntaxNodeIdentifierProvider syntaxNodeIdentifierProvider;
        [Reference] private readonly Lazy<RoslynLanguageAdapter> languageAdapter;

        public RoslynCodeElement( [Required] ISymbol symbol, [Required] SyntaxNode syntaxNode, Document document )
        {
            this.Symbol = symbol;
            this.Document = document;
            this.SyntaxNode = syntaxNode;
            this.fullName = new Lazy<string>( () => this.Symbol.GetFullName() );
            this.isString = new Lazy<bool>( this.IsStringCore );
            this.languageAdapter = new Lazy<RoslynLanguageAdapter>( this.LanguageAdapterFactory );
            this.syntaxNodeIdentifierProvider = new SyntaxNodeIdentifierProvider( this );
        }

        [Reference]
        public ISymbol Symbol { get; }

        [Reference]
        public SyntaxNode SyntaxNode { get; }

        [Reference]
        internal Document Document { get; private set; }

        private bool IsStringCore()
        {
            ITypeSymbol typeSymbol;
            
            switch (this.Symbol.Kind)
            {
                case SymbolKind.Parameter:
                
                    typeSymbol = ((IParameterSymbol)this.Symbol).Type;
                    break;

                case SymbolKind.Field:
                    typeSymbol = ((IFieldSymbol) this.Symbol).Type;
                    break;

                case SymbolKind.Property:
                    typeSymbol = ((IPropertySymbol)this.Symbol).Type;
                    break;

                case SymbolKind.Event:
                    typeSymbol = ((IEventSymbol) this.Symbol).Type;
                    break;


                default:
                    return false;
            }

            return typeSymbol.SpecialType == SpecialType.System_String;
        }


        private RoslynLanguageAdapter LanguageAdapterFactory()
        {
            return RoslynLanguageService.GetLanguageAdapter(this);
        }


        /// <summary>
        /// Gets programming language in which the code element is written.
        /// </summary>
        public string Language
        {
            get { return this.SyntaxNode?.Language ?? this.Symbol.Language; }
        }

        /// <summary>
        /// Gets the <see cref="ILanguageAdapter"/> for the current language.
        /// </summary>
        public RoslynLanguageAdapter LanguageAdapter
        {
            get { return this.languageAdapter.Value; }
        }

        /// <summary>
        /// Gets the <see cref="ILanguageAdapter"/> for the current language.
        /// </summary>
        ILanguageAdapter ICodeElement.LanguageAdapter
        {
            get { return this.LanguageAdapter; }
        }


        /// <summary>
        /// Gets the <see cref="MulticastTargets"/> corresponding to the current code element.
        /// </summary>
        public MulticastTargets DeclarationKind
        {
            get { return RoslynMulticastComparer.ToMulticastTarget(this.Symbol); }
        }


        /// <summary>
        /// Gets the full name of this code element, which is unique in the code element tree.
        /// </summary>
        public string FullName => this.fullName.Value;

        /// <summary>
        /// Gets a <see cref="SyntaxNodeIdentifier"/> of the current code element.
        /// </summary>
        public SyntaxNodeIdentifier SyntaxNodeIdentifier
        {
            get { return syntaxNodeIdentifierProvider.Value; }
        }

        /// <summary>
        /// Gets a value indicating whether the current code element is of type System.String.
        /// </summary>
        public bool IsString => this.isString.Value;

        /// <summary>
        /// Gets the <see cref="CodeElementKind"/> corresponding to the current code element.
        /// </summary>
        public CodeElementKind Kind
        {
            get
            {
                if (this.SyntaxNode != null)
                {
                    return LanguageAdapter.ToCodeElementKind(this.SyntaxNode);
                }

                return ToCodeElementKind(this.Symbol.Kind);
            }
        }

        /// <summary>
        /// Gets the name of the current symbol as a plain string.
        /// </summary>
        public string Name
        {
            get { return this.Symbol.Name; }
        }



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
        /// Enumerates custom attribute types of the current declaration.
        /// </summary>
        public IEnumerable<string> GetCustomAttributeTypeNames()
        {
            return this.Symbol.GetAttributes().Select(attribute => attribute.AttributeClass.MetadataName).ToArray();
        }

        /// <summary>
        /// Enumerates syntax nodes corresponding to reference-type fields.
        /// </summary>
        public IEnumerable<ICodeElement> GetReferenceTypeFields()
        {
            // Only type can have fields.
            if (!(this.Symbol is INamedTypeSymbol namedType))
            {
                return Enumerable.Empty<ICodeElement>();
            }

            // Get all members of the current symbol.
            var allMembers = namedType.GetMembers();
            var allFields = allMembers.OfType<IFieldSymbol>();

            // For auto-property backing fields, return the property symbol. 
            IEnumerable<IPropertySymbol> autoProperties =
                from property in allFields.Select(field => field.AssociatedSymbol).OfType<IPropertySymbol>()
                where !property.IsStatic && IsObjectReference(property.Type)
                select property;

            // For regular fields, return the field symbol.
            IEnumerable<ISymbol> regularFields =
                from field in allFields
                where !IsBackingField(field) && !field.IsStatic && IsObjectReference(field.Type)
                select field;

            var members = from member in autoProperties.Concat(regularFields)
                          let reference = member.DeclaringSyntaxReferences.FirstOrDefault(syntaxReference => syntaxReference.SyntaxTree.FilePath == this.SyntaxNode.SyntaxTree.FilePath)
                          let typeSyntax = reference?.GetSyntax()
                          where typeSyntax != null
                          select new RoslynCodeElement( member, typeSyntax, this.Document );

            return members.Where(n => n != null).ToArray();
        }

        private static bool IsBackingField( IFieldSymbol field )
        {
            return field.AssociatedSymbol is IPropertySymbol;
        }


        private static bool IsObjectReference(ITypeSymbol type)
        {
            var isPredefinedString = type.SpecialType == SpecialType.System_String;
            return type.IsReferenceType && !isPredefinedString;
        }


        /// <summary>
        /// Gets a displayable name for the current symbol.
        /// </summary>
        public string DisplayName
        {
            get { return this.Symbol.ToDisplayString(); }
        }

        /// <summary>
        /// Gets the displayable name of the declaring type.
        /// </summary>
        public string DeclaringTypeDisplayName
        {
            get
            {
                if (this.Symbol.ContainingType == null)
                {
                    return null;
                }

                return this.Symbol.ContainingType.ToDisplayString();
            }
        }

        /// <summary>
        /// Determines whether the value of the current type is an enumerable collection.
        /// </summary>
        public bool IsEnumerable()
        {
            bool IsEnumerable(ITypeSymbol type)
            {
                return type.AllInterfaces.Any(t => t.SpecialType == SpecialType.System_Collections_IEnumerable || t.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T);
            }

            switch (this.Symbol)
            {
                case IFieldSymbol fieldSymbol:
                    return IsEnumerable(fieldSymbol.Type);

                case IPropertySymbol propertySymbol:
                    return IsEnumerable(propertySymbol.Type);

                default:
                    return false;
            }
        }


        private string GetFullName()
        {
            return this.Symbol.GetFullName();
        }
    }
}
