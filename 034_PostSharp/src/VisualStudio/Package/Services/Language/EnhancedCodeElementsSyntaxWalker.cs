/*
 * Walks a C# syntax tree and reports each declaration to an EnhancedCodeElementsBuilder. Each
 * report pairs the line span of the declaration's name token with a declaration-info name built
 * from the semantic model's symbol by DeclarationInfoNameSymbolVisitor. Besides the visible
 * elements it adds hidden ones at the same tokens: a backing-field entry for each property,
 * backing-field getter and setter entries for get and set accessors, and add and remove semantics
 * for event accessors. Each visit override records first and then calls its base method, so a
 * parent reaches the builder before its children. Cancellation is checked at every node.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    internal class EnhancedCodeElementsSyntaxWalker : CSharpSyntaxWalker
    {
        private readonly EnhancedCodeElementsBuilder builder;
        /// <summary>
        /// Nodes walked must come from the tree this model was built for, since GetDeclaredSymbol
        /// is called on them.
        /// </summary>
        private readonly SemanticModel semanticModel;
        private CancellationToken cancellationToken;

        public EnhancedCodeElementsSyntaxWalker(SemanticModel semanticModel, EnhancedCodeElementsBuilder builder, CancellationToken cancellationToken)
        {
            this.builder = builder;
            this.cancellationToken = cancellationToken;
            this.semanticModel = semanticModel;
        }

        /// <summary>
        /// Uses a fresh symbol visitor per call; its ToString yields the name built up while it
        /// visited the symbol.
        /// </summary>
        private string GetDeclarationInfoName(ISymbol symbol)
        {
            var visitor = new DeclarationInfoNameSymbolVisitor();
            visitor.Visit(symbol);
            return visitor.ToString();
        }

        /// <summary>
        /// The base Visit methods route through DefaultVisit before descending, so the token is
        /// checked once per node and a cancelled walk throws OperationCanceledException.
        /// </summary>
        public override void DefaultVisit(SyntaxNode node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            base.DefaultVisit(node);
        }

        /// <summary>
        /// token.Parent is the declaring node for identifier, this and operator keyword tokens. For
        /// a field's variable identifier it is the VariableDeclarator, so GetDeclaredSymbol returns
        /// that variable's own symbol.
        /// </summary>
        private void AddElement(SyntaxToken token)
        {
            AddElement(token, GetDeclarationInfoName(semanticModel.GetDeclaredSymbol(token.Parent)));
        }

        private void AddHiddenElement(SyntaxToken identifier, string declarationInfoFullName)
        {
            AddElement(identifier, declarationInfoFullName);
        }

        private void AddElement(SyntaxToken token, string declarationInfoFullName)
        {
            // Converts the token's character span into the tree's file path with start and end
            // line positions.
            this.builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span), declarationInfoFullName);
        }

        private void AddHiddenElement(SyntaxToken token, string declarationInfoFullName, string displayName, string semantic)
        {
            this.builder.AddElement(token.SyntaxTree.GetLineSpan(token.Span), declarationInfoFullName, displayName, semantic);
        }

        public override void VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitClassDeclaration(node);
        }

        public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitInterfaceDeclaration(node);
        }

        public override void VisitStructDeclaration(StructDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitStructDeclaration(node);
        }

        public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitDelegateDeclaration(node);
        }

        public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitMethodDeclaration(node);
        }
        
        public override void VisitParameter(ParameterSyntax node)
        {
            // The grandparent of a parameter is the node that owns its parameter list, such as a
            // method, constructor, operator, delegate or indexer. When that node declares no
            // symbol, the parameter is skipped.
            var methodSyntax = node.Parent.Parent;
            var methodSymbol = semanticModel.GetDeclaredSymbol(methodSyntax);
            if (methodSymbol == null)
                return;
            // Indexers come back as property symbols. Their parameters are recorded once per
            // existing accessor, so an indexer with get and set produces two elements on the same
            // identifier.
            switch (methodSymbol.Kind)
            {
                case SymbolKind.Property:
                    var propertySymbol = (IPropertySymbol) methodSymbol;
                    if (propertySymbol.GetMethod != null)
                        VisitParameter(node, propertySymbol.GetMethod);
                    if (propertySymbol.SetMethod != null)
                        VisitParameter(node, propertySymbol.SetMethod);
                    break;
                default:
                    VisitParameter(node, methodSymbol);
                    break;
            }
        }

        private void VisitParameter(ParameterSyntax node, ISymbol methodSymbol)
        {
            string declarationInfoMethodName = GetDeclarationInfoName(methodSymbol);
            // Example: parameter value of a method whose declaration-info name is X gives
            // "X@value".
            string declarationInfoFullName = declarationInfoMethodName + "@" + node.Identifier.Text;

            AddElement(node.Identifier, declarationInfoFullName);
        }

        public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            var propertySymbol = semanticModel.GetDeclaredSymbol(node);
            var declarationInfoPropertyName = GetDeclarationInfoName(propertySymbol);
            AddElement(node.Identifier, declarationInfoPropertyName);
            // The hidden backing-field entry is added for every property, including those whose
            // accessors have bodies.
            AddHiddenElement(node.Identifier, GetBackingFieldDeclarationInfoName(propertySymbol), "Backing field", null);
            base.VisitPropertyDeclaration(node);
        }

        public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            // Indexers have no identifier, so the this keyword marks them.
            AddElement(node.ThisKeyword);
            base.VisitIndexerDeclaration(node);
        }

        public override void VisitAccessorDeclaration(AccessorDeclarationSyntax node)
        {
            var accessorSymbol = semanticModel.GetDeclaredSymbol(node);
            string declarationInfoAccessorName = GetDeclarationInfoName(accessorSymbol);
            AddElement(node.Keyword, declarationInfoAccessorName);

            // Past the accessor list, the accessor's grandparent is the property, indexer or event
            // that owns it.
            var declaration = semanticModel.GetDeclaredSymbol(node.Parent.Parent);
            // Keywords other than these four get only the visible element added above.
            switch (node.Keyword.Text)
            {
                case "set":
                    this.AddHiddenElement(node.Keyword, GetBackingFieldDeclarationInfoName(declaration), "Backing field setter", "Setter");
                    break;
                case "get":
                    this.AddHiddenElement(node.Keyword, GetBackingFieldDeclarationInfoName(declaration), "Backing field getter", "Getter");
                    break;
                case "add":
                    AddEventAddSemantic(node.Keyword, node.Parent.Parent);
                    break;
                case "remove":
                    AddEventRemoveSemantic(node.Keyword, node.Parent.Parent);
                    break;
            }
            base.VisitAccessorDeclaration(node);
        }

        public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitConstructorDeclaration(node);
        }

        public override void VisitDestructorDeclaration(DestructorDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitDestructorDeclaration(node);
        }

        public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            AddElement(node.OperatorKeyword);
            base.VisitOperatorDeclaration(node);
        }

        public override void VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
        {
            AddElement(node.OperatorKeyword);
            base.VisitConversionOperatorDeclaration(node);
        }


        public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
        {
            // A declaration such as `int a, b;` yields two elements, one per variable identifier,
            // each named from its own symbol.
            foreach (var variable in node.Declaration.Variables)
            {
                AddElement(variable.Identifier);
            }
            base.VisitFieldDeclaration(node);
        }

        public override void VisitEventDeclaration(EventDeclarationSyntax node)
        {
            AddElement(node.Identifier);
            base.VisitEventDeclaration(node);
        }

        public override void VisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
        {
            foreach (var variable in node.Declaration.Variables)
            {
                AddElement(variable.Identifier);
            }
            base.VisitEventFieldDeclaration(node);
        }

        private void AddEventAddSemantic(SyntaxToken identifier, SyntaxNode eventSyntax)
        {
            AddEventAccessor(identifier, eventSyntax, "add", "AddOn", "Add semantic");
        }

        private void AddEventRemoveSemantic(SyntaxToken identifier, SyntaxNode eventSyntax)
        {
            
            AddEventAccessor(identifier, eventSyntax, "remove", "RemoveOn", "Remove semantic");
        }

        private void AddEventAccessor(SyntaxToken identifier, SyntaxNode eventSyntax, string prefix, string semantic, string displayName)
        {
            // The cast relies on add and remove accessors appearing only inside event
            // declarations.
            var eventDeclaration = (IEventSymbol) semanticModel.GetDeclaredSymbol(eventSyntax);

            var containerName = GetDeclarationInfoName(eventDeclaration.ContainingType);
            var typeName = GetDeclarationInfoName(eventDeclaration.Type);

            // Example: an event Changed of type H in container T gives "T.add_Changed(H)" for the
            // add accessor and "T.remove_Changed(H)" for remove.
            string declarationInfoFullName = string.Format("{0}.{1}_{2}({3})", containerName, prefix, eventDeclaration.Name, typeName);
            AddHiddenElement(identifier, declarationInfoFullName, displayName, semantic);
        }

        private string GetBackingFieldDeclarationInfoName(ISymbol propertySymbol)
        {
            var containerName = GetDeclarationInfoName(propertySymbol.ContainingType);
            // Example: a property Count in container T gives "T.<Count>k__BackingField"; accessors
            // pass the owning property's or indexer's symbol, so both of its accessors share this
            // name.
            return string.Format("{0}.<{1}>k__BackingField", containerName, propertySymbol.Name);
        }
    }
}
