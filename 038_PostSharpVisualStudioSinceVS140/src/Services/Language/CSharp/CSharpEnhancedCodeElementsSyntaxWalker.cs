/*
 * Walks a C# syntax tree with its semantic model and reports class, struct, interface, delegate
 * and member declarations to a RoslynEnhancedCodeElementsBuilder. For each one it sends the line
 * span of the token that names the declaration, paired with a name built from the declared symbol
 * by DeclarationInfoNameSymbolVisitor. It also reports hidden entries for members the compiler
 * generates but source never shows, such as a default constructor, property backing fields and
 * event add/remove accessors, each tied to the name of a visible parent entry. Each hidden entry
 * is reported after the entry it names as its parent. Every override except the parameter visit
 * calls its base, so the walk descends into nested types and members, and each node that reaches
 * DefaultVisit checks the cancellation token first.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    [Immutable]
    class CSharpEnhancedCodeElementsSyntaxWalker : CSharpSyntaxWalker
    {
        [Reference] private readonly RoslynEnhancedCodeElementsBuilder builder;
        [Reference] private readonly SemanticModel semanticModel;
        private CancellationToken cancellationToken;

        /// <summary>
        /// SyntaxWalkerDepth.Node makes the walker visit nodes only, never tokens or trivia; tokens
        /// are reached through each declaration node's properties instead.
        /// </summary>
        public CSharpEnhancedCodeElementsSyntaxWalker(SemanticModel semanticModel,
            RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken)
            : base(SyntaxWalkerDepth.Node)
        {
            this.builder = builder;
            this.cancellationToken = cancellationToken;
            this.semanticModel = semanticModel;
        }

        /// <summary>
        /// Each call runs a fresh DeclarationInfoNameSymbolVisitor over the symbol and returns its
        /// text, so no state carries over from one symbol to the next.
        /// </summary>
        string GetDeclarationInfoName(ISymbol symbol)
        {
            var visitor = new DeclarationInfoNameSymbolVisitor();
            visitor.Visit(symbol);
            return visitor.ToString();
        }

        /// <summary>
        /// Every override that calls its base ends up here before its children are walked, so
        /// cancellation is checked on entry to each such node, and the OperationCanceledException
        /// thrown aborts the whole walk.
        /// </summary>
        public override void DefaultVisit(SyntaxNode node)
        {
            this.cancellationToken.ThrowIfCancellationRequested();
            base.DefaultVisit(node);
        }

        /// <summary>
        /// Looks up the symbol declared by the token's parent, which for each caller is the
        /// declaration node itself: the type, member or variable declarator that the identifier,
        /// this or operator token belongs to.
        /// </summary>
        private void AddElement(SyntaxToken token)
        {
            this.AddElement(token,
                this.GetDeclarationInfoName(this.semanticModel.GetDeclaredSymbol(token.Parent)));
        }

        /// <summary>
        /// GetLineSpan turns the token's character span into a file path with zero-based start and
        /// end line and column positions, which is the location the builder receives.
        /// </summary>
        private void AddElement(SyntaxToken token, string declarationInfoFullName)
        {
            this.builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span),
                declarationInfoFullName);
        }

        /// <summary>
        /// Hidden entries reuse the span of a visible token, since the member they stand for has no
        /// source of its own; the parent name ties each one to a visible declaration.
        /// </summary>
        private void AddHiddenElement(SyntaxToken token, string declarationInfoFullName,
            string parentDeclarationInfoFullName, string displayName, string semanticHint)
        {
            this.builder.AddHiddenElement(token.SyntaxTree.GetLineSpan(token.Span),
                declarationInfoFullName, parentDeclarationInfoFullName, displayName, semanticHint);
        }

        private void AddElement(SyntaxToken token, string declarationInfoFullName,
            string displayName, string semanticHint)
        {
            this.builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span),
                declarationInfoFullName, displayName, semanticHint);
        }

        public override void VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            string declInfoName = this.GetDeclarationInfoName(this.semanticModel.GetDeclaredSymbol(node));
            this.AddElement(node.Identifier, declInfoName);
            // When HasNonDefaultConstructor reports no constructor besides the default, the
            // parameterless constructor is recorded as hidden on the class name; its name appends
            // a dot and the .ctor metadata name, so a class name X yields X..ctor.
            if (!node.HasNonDefaultConstructor())
            {
                string ctorDeclInfoName = declInfoName + "..ctor";
                this.AddHiddenElement(node.Identifier, ctorDeclInfoName, declInfoName, null, null);
            }

            base.VisitClassDeclaration(node);
        }

        public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);

            base.VisitInterfaceDeclaration(node);
        }

        public override void VisitStructDeclaration(StructDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);

            base.VisitStructDeclaration(node);
        }

        public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);

            base.VisitDelegateDeclaration(node);
        }

        public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);

            base.VisitMethodDeclaration(node);
        }

        /// <summary>
        /// A parameter's grandparent is the member owning its parameter list, such as a method,
        /// constructor, delegate, operator or indexer; when no symbol is declared there the
        /// parameter is skipped. The base method is not called, so nothing under a parameter is
        /// walked.
        /// </summary>
        public override void VisitParameter(ParameterSyntax node)
        {
            SyntaxNode declaringSyntax = node.Parent.Parent;
            var symbol = this.semanticModel.GetDeclaredSymbol(declaringSyntax);
            if (symbol == null)
            {
                return;
            }

            switch (symbol.Kind)
            {
                // Indexers are property symbols; their parameters are recorded once per existing
                // accessor, so an indexer with get and set yields two entries for the same
                // parameter token.
                case SymbolKind.Property:
                    var propertySymbol = (IPropertySymbol) symbol;
                    if (propertySymbol.GetMethod != null)
                    {
                        this.VisitParameter(node, propertySymbol.GetMethod);
                    }

                    if (propertySymbol.SetMethod != null)
                    {
                        this.VisitParameter(node, propertySymbol.SetMethod);
                    }

                    break;

                default:
                    this.VisitParameter(node, symbol);
                    break;
            }
        }

        private void VisitParameter(ParameterSyntax node, ISymbol methodSymbol)
        {
            // The name is the owning method's name, an @ and the parameter's source name, so
            // parameter x of method M becomes M@x, with M as the visitor renders it.
            string nameFormat = this.GetDeclarationInfoName(methodSymbol) + "@" + node.Identifier.Text;
            this.AddElement(node.Identifier, nameFormat);
        }

        public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            var symbol = this.semanticModel.GetDeclaredSymbol(node);
            string declarationInfoName = this.GetDeclarationInfoName(symbol);
            this.AddElement(node.Identifier, declarationInfoName);
            // A backing-field entry is added for every property declaration, whether or not the
            // property is auto-implemented.
            this.AddHiddenElement(node.Identifier, this.GetBackingFieldDeclarationInfoName(symbol),
                declarationInfoName, "Backing field", null);

            // An expression-bodied property has no accessor list, so its getter is never visited;
            // this hidden entry stands in for it and takes the getter's own name.
            if (!node.HasGetter())
            {
                this.AddHiddenElement(node.Identifier,
                    this.GetDeclarationInfoName(((IPropertySymbol) symbol).GetMethod),
                    declarationInfoName, "Backing field getter", "Getter");
            }

            base.VisitPropertyDeclaration(node);
        }

        public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            // Indexers have no identifier, so the this keyword marks them.
            this.AddElement(node.ThisKeyword);
            base.VisitIndexerDeclaration(node);
        }

        public override void VisitAccessorDeclaration(AccessorDeclarationSyntax node)
        {
            var accessorSymbol = this.semanticModel.GetDeclaredSymbol(node);
            string declarationInfoName = this.GetDeclarationInfoName(accessorSymbol);
            // The grandparent is the property, indexer or event owning the accessor list; backing
            // field names are built from that owner, not from the accessor.
            var parentSymbol = this.semanticModel.GetDeclaredSymbol(node.Parent.Parent);
            // Any keyword other than these four adds no entry, though the accessor's body is still
            // walked.
            switch (node.Keyword.Text)
            {
                // Get and set are recorded under the accessor method's own name, with a hidden
                // backing-field entry parented to the accessor rather than to the property.
                case "set":
                    this.AddElement(node.Keyword, declarationInfoName, "Backing field setter", "Setter");
                    this.AddHiddenElement(node.Keyword, this.GetBackingFieldDeclarationInfoName(parentSymbol),
                        declarationInfoName, "Backing field setter", "Setter");
                    break;

                case "get":
                    this.AddElement(node.Keyword, declarationInfoName, "Backing field getter", "Getter");
                    this.AddHiddenElement(node.Keyword, this.GetBackingFieldDeclarationInfoName(parentSymbol),
                        declarationInfoName, "Backing field getter", "Getter");
                    break;

                // Add and remove are named from the event symbol in add_/remove_ form rather than
                // from the accessor symbol.
                case "add":
                    this.AddElement(node.Keyword,
                        this.GetEventAccessorDeclarationInfoName(node.Parent.Parent, "add"), "AddOn", "Add semantic");
                    break;

                case "remove":
                    this.AddElement(node.Keyword,
                        this.GetEventAccessorDeclarationInfoName(node.Parent.Parent, "remove"), "RemoveOn",
                        "Remove semantic");
                    break;
            }

            base.VisitAccessorDeclaration(node);
        }

        public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);
            base.VisitConstructorDeclaration(node);
        }

        public override void VisitDestructorDeclaration(DestructorDeclarationSyntax node)
        {
            this.AddElement(node.Identifier);
            base.VisitDestructorDeclaration(node);
        }

        public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            // The operator keyword stands in for a name, since operators have no identifier token.
            this.AddElement(node.OperatorKeyword);
            base.VisitOperatorDeclaration(node);
        }

        public override void VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
        {
            this.AddElement(node.OperatorKeyword);

            base.VisitConversionOperatorDeclaration(node);
        }

        public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
        {
            // Each declarator gets its own entry, so int a, b; yields two entries.
            foreach (var variable in node.Declaration.Variables)
            {
                this.AddElement(variable.Identifier);
            }

            base.VisitFieldDeclaration(node);
        }

        public override void VisitEventDeclaration(EventDeclarationSyntax node)
        {
            string declarationInfoName = this.GetDeclarationInfoName(this.semanticModel.GetDeclaredSymbol(node));
            this.AddElement(node.Identifier);
            // Add and remove entries are hidden only where HasOnAdd or HasOnRemove reports that
            // the accessor list lacks them.
            if (!node.HasOnAdd())
            {
                this.AddHiddenElement(node.Identifier, this.GetEventAccessorDeclarationInfoName(node, "add"),
                    declarationInfoName, null, null);
            }

            if (!node.HasOnRemove())
            {
                this.AddHiddenElement(node.Identifier, this.GetEventAccessorDeclarationInfoName(node, "remove"),
                    declarationInfoName, null, null);
            }

            base.VisitEventDeclaration(node);
        }

        public override void VisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
        {
            // Field-like events declare no accessors in source, so both add and remove are always
            // recorded as hidden, once per declarator.
            foreach (VariableDeclaratorSyntax variable in node.Declaration.Variables)
            {
                string declarationInfoName =
                    this.GetDeclarationInfoName(this.semanticModel.GetDeclaredSymbol(variable));
                this.AddElement(variable.Identifier);
                this.AddHiddenElement(variable.Identifier, this.GetEventAccessorDeclarationInfoName(variable, "add"),
                    declarationInfoName, null, null);
                this.AddHiddenElement(variable.Identifier, this.GetEventAccessorDeclarationInfoName(variable, "remove"),
                    declarationInfoName, null, null);
            }

            base.VisitEventFieldDeclaration(node);
        }

        private string GetEventAccessorDeclarationInfoName(SyntaxNode eventSyntax, string prefix)
        {
            // The cast requires that the node declares an event: an event declaration or a
            // declarator inside an event field. The result follows the add_/remove_ accessor
            // naming, e.g. event Changed of type EventHandler declared in T gives
            // T.add_Changed(EventHandler), with T and EventHandler rendered by the visitor.
            var symbol = (IEventSymbol) this.semanticModel.GetDeclaredSymbol(eventSyntax);
            string declaringTypeDeclarationInfoName = this.GetDeclarationInfoName(symbol.ContainingType);
            string eventTypeDeclarationInfoName = this.GetDeclarationInfoName(symbol.Type);

            return string.Format("{0}.{1}_{2}({3})", declaringTypeDeclarationInfoName,
                prefix, symbol.Name, eventTypeDeclarationInfoName);
        }

        private string GetBackingFieldDeclarationInfoName(ISymbol propertySymbol)
        {
            string declaringTypeDeclarationInfoName = this.GetDeclarationInfoName(propertySymbol.ContainingType);
            // Builds the field name the C# compiler gives an auto-property's backing field, e.g.
            // property Count declared in T gives T.<Count>k__BackingField.
            return string.Format("{0}.<{1}>k__BackingField", declaringTypeDeclarationInfoName,
                propertySymbol.Name);
        }
    }
}
