/*
 * Rewrites a C# syntax tree so that one generic collection field or property (the context symbol)
 * becomes AdvisableCollection, AdvisableHashSet or AdvisableDictionary. The type arguments are
 * kept. The nested rewriter works out the replacement type once, in its constructor, from the
 * symbol's first declaring syntax. It then swaps that type into the declaration, into its `new`
 * initializers, and into any `new` expression assigned to the same symbol. The outer class runs it
 * over the document root, adds a using directive for PostSharp.Patterns.Collections when the file
 * has none, and returns the document with the new root.
 */
namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters.CSharp
{
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Formatting;
    using Microsoft.CodeAnalysis.Simplification;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using Patterns.CodeModel;
    using VisualStudio.SinceVS14.Shared.Shared;

    [ImmutableAttribute]
    internal class CSharpChildFieldTypeRewriter : IChildFieldTypeRewriter
    {
        /// <summary>
        /// Syntax rewriter bound to one symbol; it matches the declaration by node identity, so it
        /// must visit the same tree the symbol was declared in.
        /// </summary>
        [ImmutableAttribute]
        private class MyRewriter : CSharpSyntaxRewriter
        {
            [ReferenceAttribute]
            private readonly RoslynContext context;
            /// <summary>
            /// Declaration that holds the field's declarator; null when the symbol is declared as a
            /// property.
            /// </summary>
            [ReferenceAttribute]
            private readonly VariableDeclarationSyntax oldField;
            [ReferenceAttribute]
            private readonly PropertyDeclarationSyntax oldProperty;

            /// <summary>
            /// Set only in the constructor; stays null when the declaring syntax is neither a field
            /// nor a property.
            /// </summary>
            [ReferenceAttribute]
            public TypeSyntax NewType { get; private set; }

            /// <summary>
            /// Maps by arity and keeps the type arguments: List&lt;int&gt; gives
            /// AdvisableCollection&lt;int&gt;, HashSet&lt;string&gt; gives
            /// AdvisableHashSet&lt;string&gt;, and Dictionary&lt;string, int&gt; gives
            /// AdvisableDictionary&lt;string, int&gt;; any other arity throws.
            /// </summary>
            private static TypeSyntax GetNewType(GenericNameSyntax oldType)
            {
                GenericNameSyntax result;

                if (oldType.Arity == 1)
                {
                    if (oldType.Identifier.ToString().Equals("HashSet", StringComparison.Ordinal))
                    {
                        result = advisableHashSetSyntax;
                    }
                    else
                    {
                        result = advisableCollectionSyntax;
                    }
                }
                else if (oldType.Arity == 2)
                {
                    result = advisableDictionarySyntax;
                }
                else
                {
                    throw new PostSharp.Sdk.AssertionFailedException($"It is not possible to process with types with arity 1 and 2 (oldType: {oldType.ToString()}).");
                }

                // The templates carry no type arguments, so these are appended here; the
                // annotations mark the node for Roslyn's Simplifier and Formatter, and the
                // trailing space separates the type from the name that follows it.
                return result.AddTypeArgumentListArguments(oldType.TypeArgumentList.Arguments.ToArray()).WithAdditionalAnnotations(Simplifier.Annotation).WithAdditionalAnnotations(Formatter.Annotation).WithTrailingTrivia(SyntaxFactory.Space);
            }

            public MyRewriter(RoslynContext context)
                : base(false)
            {
                this.context = context;

                // For a field the declaring syntax is a VariableDeclaratorSyntax whose parent is
                // the declaration; for a property it is the PropertyDeclarationSyntax itself, so
                // at most one of these two casts yields non-null.
                oldField = context.Symbol.DeclaringSyntaxReferences[0].GetSyntax().Parent as VariableDeclarationSyntax;
                oldProperty = context.Symbol.DeclaringSyntaxReferences[0].GetSyntax() as PropertyDeclarationSyntax;

                if (oldField != null)
                {
                    // For a qualified type such as System.Collections.Generic.List<int>, only the
                    // right part List<int> is used; the type must be a generic name, possibly
                    // qualified, or the cast throws.
                    if (oldField.Type.IsKind(SyntaxKind.QualifiedName))
                    {
                        NewType = GetNewType((GenericNameSyntax)((QualifiedNameSyntax)(oldField.Type)).Right);
                    }
                    else
                    {
                        NewType = GetNewType((GenericNameSyntax)oldField.Type);
                    }
                }
                else if (oldProperty != null)
                {
                    if (oldProperty.Type.IsKind(SyntaxKind.QualifiedName))
                    {
                        NewType = GetNewType((GenericNameSyntax)((QualifiedNameSyntax)(oldProperty.Type)).Right);
                    }
                    else
                    {
                        NewType = GetNewType((GenericNameSyntax)oldProperty.Type);
                    }
                }
            }

            /// <summary>
            /// Declarations other than the target are returned as they are, without visiting their
            /// children.
            /// </summary>
            public override SyntaxNode VisitVariableDeclaration(VariableDeclarationSyntax node)
            {
                if (oldField != null && node == oldField)
                {
                    // The old type's trivia is reapplied so that the comments and indentation in
                    // front of the declaration survive the type swap.
                    var newField = oldField.WithType(NewType).WithLeadingTrivia(oldField.Type.GetLeadingTrivia()).WithTrailingTrivia(oldField.Type.GetTrailingTrivia()).WithAdditionalAnnotations(Formatter.Annotation);
                    // Each declarator is rebuilt: in `List<int> a = new List<int>(), b;`, a's
                    // initializer becomes `new AdvisableCollection<int>()` and b is kept
                    // unchanged.
                    var variables = new SeparatedSyntaxList<VariableDeclaratorSyntax>();

                    foreach (var item in node.Variables)
                    {
                        var itemToReturn = item;

                        // Initializers that are not `new` expressions, such as null or a method
                        // call, are left alone.
                        if (item.Initializer != null && item.Initializer.Value.Kind() == SyntaxKind.ObjectCreationExpression)
                        {
                            var object2 = ((ObjectCreationExpressionSyntax)item.Initializer.Value).WithType(NewType).WithAdditionalAnnotations(Formatter.Annotation);
                            itemToReturn = item.WithInitializer(item.Initializer.WithValue(object2)).WithLeadingTrivia(oldField.GetLeadingTrivia()).WithTrailingTrivia(oldField.GetTrailingTrivia()).WithAdditionalAnnotations(Formatter.Annotation);
                        }

                        variables = variables.Add(itemToReturn);
                    }

                    newField = newField.WithVariables(variables);

                    return newField;
                }

                return node;
            }

            /// <summary>
            /// Unlike fields, non-matching properties fall through to the base visitor, so
            /// assignments inside their accessors are still reached.
            /// </summary>
            public override SyntaxNode VisitPropertyDeclaration(PropertyDeclarationSyntax node)
            {
                if (oldProperty != null && node == oldProperty)
                {
                    var newProperty = oldProperty.WithType(NewType).WithLeadingTrivia(oldProperty.GetLeadingTrivia()).WithTrailingTrivia(oldProperty.GetTrailingTrivia()).WithAdditionalAnnotations(Formatter.Annotation);

                    // The initializer here is the old one, since only the type was replaced on the
                    // line above.
                    if (newProperty.Initializer != null && newProperty.Initializer.Value.IsKind(SyntaxKind.ObjectCreationExpression))
                    {
                        var objectCreateExpression = (ObjectCreationExpressionSyntax)newProperty.Initializer.Value;
                        newProperty = newProperty.WithInitializer(newProperty.Initializer.WithValue(objectCreateExpression.WithType(NewType).WithAdditionalAnnotations(Formatter.Annotation))).WithLeadingTrivia(oldProperty.GetLeadingTrivia()).WithTrailingTrivia(oldProperty.GetTrailingTrivia()).WithAdditionalAnnotations(Formatter.Annotation);
                    }

                    return newProperty;
                }

                return base.VisitPropertyDeclaration(node);
            }

            /// <summary>
            /// Only rewrites `x = new ...` or `a.x = new ...` where x binds to the context symbol,
            /// for example `this.items = new List&lt;int&gt;()` becoming `this.items = new
            /// AdvisableCollection&lt;int&gt;()`; all other assignments are returned unvisited.
            /// </summary>
            public override SyntaxNode VisitAssignmentExpression(AssignmentExpressionSyntax node)
            {
                if (!node.Right.IsKind(SyntaxKind.ObjectCreationExpression))
                {
                    return node;
                }

                IdentifierNameSyntax expectedSymbolNode;

                if (node.Left.IsKind(SyntaxKind.IdentifierName))
                {
                    expectedSymbolNode = (IdentifierNameSyntax)node.Left;
                }
                else if (node.Left.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                {
                    var left = (MemberAccessExpressionSyntax)node.Left;

                    if (left.Name.IsKind(SyntaxKind.IdentifierName))
                    {
                        expectedSymbolNode = (IdentifierNameSyntax)left.Name;
                    }
                    else
                    {
                        return node;
                    }
                }
                else
                {
                    return node;
                }

                // The left side is bound as an expression at the position of the name, using the
                // semantic model of the original tree.
                var foundSymbol = context.SemanticModel.GetSpeculativeSymbolInfo(expectedSymbolNode.SpanStart, node.Left, SpeculativeBindingOption.BindAsExpression);

                // Ambiguous results (any candidates), unresolved names and other symbols leave the
                // assignment unchanged.
                if (foundSymbol.CandidateSymbols.Length != 0 || foundSymbol.Symbol == null || !foundSymbol.Symbol.Equals(context.Symbol))
                {
                    return node;
                }

                var newObject = (ObjectCreationExpressionSyntax)node.Right;

                return node.WithRight(newObject.WithType(NewType).WithAdditionalAnnotations(Formatter.Annotation));
            }
        }

        /// <summary>
        /// Argument-less name templates that GetNewType fills with the original type arguments.
        /// </summary>
        private static readonly GenericNameSyntax advisableCollectionSyntax = SyntaxFactory.GenericName("AdvisableCollection");
        private static readonly GenericNameSyntax advisableHashSetSyntax = SyntaxFactory.GenericName("AdvisableHashSet");
        private static readonly GenericNameSyntax advisableDictionarySyntax = SyntaxFactory.GenericName("AdvisableDictionary");
        /// <summary>
        /// Added with a leading space after `using` and a CRLF line end.
        /// </summary>
        private static readonly UsingDirectiveSyntax usingDirectiveSyntax = SyntaxFactory.UsingDirective(SyntaxFactory.IdentifierName("PostSharp.Patterns.Collections").WithLeadingTrivia(SyntaxFactory.Space)).WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed);
        [ReferenceAttribute]
        private readonly RoslynContext context;
        [ChildAttribute]
        private MyRewriter rewriter { get; set; }

        public CSharpChildFieldTypeRewriter(RoslynContext context)
        {
            this.context = context;
            rewriter = new MyRewriter(this.context);
        }

        /// <summary>
        /// ToFullString includes the trailing space added in GetNewType.
        /// </summary>
        public string NewType => rewriter.NewType.ToFullString();

        public CompilationUnitSyntax Rewrite(CompilationUnitSyntax root)
        {
            var toReturn = (CompilationUnitSyntax)rewriter.VisitCompilationUnit(root);

            // The check is made on the original root; AddUsings appends after any existing
            // top-level usings.
            if (IsUsingMissing(root))
            {
                toReturn = toReturn.AddUsings(usingDirectiveSyntax);
            }

            return toReturn;
        }

        private bool IsUsingMissing(SyntaxNode root)
        {
            // Matched by exact text anywhere in the tree, so a using nested in a namespace also
            // counts, but a differently spelled form, such as one with a global:: prefix, does
            // not.
            return !root.DescendantNodes().OfType<UsingDirectiveSyntax>().Any(x => x.Name.ToString() == "PostSharp.Patterns.Collections");
        }

        public Task<Document> Rewrite()
        {
            // The root comes from the semantic model's tree, the same tree the symbol's
            // declaration came from, which the rewriter's identity matching depends on.
            var rootNode = (CompilationUnitSyntax)context.SemanticModel.SyntaxTree.GetRoot();

            var rootCompilationUnit = Rewrite(rootNode);

            // The rewrite runs synchronously and the result is wrapped in a completed task.
            return Task.FromResult(context.Document.WithSyntaxRoot(rootCompilationUnit));
        }
    }
}
