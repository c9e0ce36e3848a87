/*
 * Rewrites a selected C# field or property whose type is a generic collection so that it uses an
 * advisable collection type from PostSharp.Patterns.Collections. It also rewrites the
 * object-creation initializers and assignments that target that member. GetRewriterAsync fetches
 * the document's semantic model and builds a CSharpChildFieldRewriter for the selected node. The
 * rewriter's constructor records the field declaration or property and computes the replacement
 * type once. Its visit methods then swap that type into the matching declaration and into each
 * `new` expression assigned to the same symbol, marking new nodes for formatting and the new type
 * for simplification.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Simplification;
using PostSharp.Patterns.Model;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Rewriters.CSharp
{
    [Immutable]
    internal partial class CSharpChildFieldTypeEnhancer : CSharpSyntaxRewriterEnhancer<ChangeChildFieldTypeEnhancementSpec>
    {
        /// <summary>
        /// These names have no type arguments; GetNewType adds the old type's arguments to one of
        /// them, which yields a new node each time because syntax nodes are immutable.
        /// </summary>
        private static readonly GenericNameSyntax advisableCollectionSyntax = SyntaxFactory.GenericName("AdvisableCollection");
        private static readonly GenericNameSyntax advisableHashSetSyntax = SyntaxFactory.GenericName("AdvisableHashSet");
        private static readonly GenericNameSyntax advisableDictionarySyntax = SyntaxFactory.GenericName("AdvisableDictionary");

        /// <summary>
        /// The advisable type names are emitted unqualified, so this namespace is what they resolve
        /// against.
        /// </summary>
        protected override IReadOnlyList<string> RequiredNamespaces
        {
            get { return new[] { "PostSharp.Patterns.Collections" }; }
        }

        public override string Title
        {
            get { return "Change collection type"; }
        }

        protected override async ValueTask<CSharpSyntaxRewriter> GetRewriterAsync(SyntaxNode syntaxNode, CancellationToken cancellationToken)
        {
            // VisitAssignmentExpression needs this model to check which symbol an assignment's
            // left side binds to.
            var semanticModel = await this.CodeElement.Document.GetSemanticModelAsync(cancellationToken);
            return new CSharpChildFieldRewriter(this.CodeElement, syntaxNode, semanticModel);
        }

        [Immutable]
        private class CSharpChildFieldRewriter : CSharpSyntaxRewriter
        {
            #region Fields

            /// <summary>
            /// The constructor sets exactly one of oldField and oldProperty, depending on the
            /// selected node's kind, and leaves the other null; the visit methods test for null
            /// before comparing.
            /// </summary>
            [Reference]
            private readonly VariableDeclarationSyntax oldField;

            [Reference]
            private readonly PropertyDeclarationSyntax oldProperty;

            [Reference]
            private readonly RoslynCodeElement codeElement;

            [Reference]
            private readonly SemanticModel semanticModel;
            #endregion

            #region Constructors

            /// <summary>
            /// Passing false means structured trivia is not visited. If the node is neither a field
            /// nor a property, both targets and NewType stay null, and no declaration is rewritten.
            /// </summary>
            public CSharpChildFieldRewriter(RoslynCodeElement codeElement, SyntaxNode syntaxNode, SemanticModel semanticModel)
                : base(false)
            {
                this.codeElement = codeElement;
                this.semanticModel = semanticModel;

                switch (syntaxNode)
                {
                    case FieldDeclarationSyntax field:
                        this.oldField = field.Declaration;
                        this.NewType = GetNewType(this.oldField.Type);
                        break;

                    case PropertyDeclarationSyntax property:
                        this.oldProperty = property;
                        this.NewType = GetNewType(this.oldProperty.Type);
                        break;
                }
            }
            #endregion

            #region Properties

            [Reference]
            public TypeSyntax NewType { get; }
            #endregion

            #region Methods
            /// <summary>
            /// Expects a generic name, optionally qualified; for
            /// System.Collections.Generic.List&lt;int&gt; only the right-hand List&lt;int&gt; is
            /// examined.
            /// </summary>
            private static TypeSyntax GetNewType(TypeSyntax oldType)
            {
                if (oldType.IsKind(SyntaxKind.QualifiedName))
                {
                    return GetNewType((GenericNameSyntax)((QualifiedNameSyntax)oldType).Right);
                }

                return GetNewType((GenericNameSyntax)oldType);
            }

            private static TypeSyntax GetNewType(GenericNameSyntax oldType)
            {
                GenericNameSyntax type;
                // The choice depends on the type's arity and name: HashSet<string> becomes
                // AdvisableHashSet<string>, List<int> or any other one-argument type becomes
                // AdvisableCollection<int>, and Dictionary<string, int> becomes
                // AdvisableDictionary<string, int>.
                if (oldType.Arity == 1)
                {
                    if (oldType.Identifier.ToString().Equals("HashSet", StringComparison.Ordinal))
                    {
                        type = advisableHashSetSyntax;
                    }
                    else
                    {
                        type = advisableCollectionSyntax;
                    }
                }
                else if (oldType.Arity == 2)
                {
                    type = advisableDictionarySyntax;
                }
                else
                {
                    // Types with zero or three or more type arguments have no advisable
                    // counterpart here.
                    throw new AssertionFailedException($"It is not possible to process with types with arity 1 and 2 (oldType: {oldType.ToString()}).");
                }

                // The trailing space keeps the type separated from the variable or property name
                // that follows it.
                return type.AddTypeArgumentListArguments(oldType.TypeArgumentList.Arguments.ToArray())
                    .WithAdditionalAnnotations(Simplifier.Annotation)
                    .WithAdditionalAnnotations(Formatter.Annotation)
                    .WithTrailingTrivia(SyntaxFactory.Space);
            }

            public override SyntaxNode VisitVariableDeclaration(VariableDeclarationSyntax node)
            {
                // This is reference equality, so only the very declaration node captured by the
                // constructor is rewritten.
                if (oldField != null && node == oldField)
                {
                    // The new type takes the original type's leading and trailing trivia, so
                    // surrounding comments and whitespace survive.
                    var varDeclaration = oldField.WithType(this.NewType).WithLeadingTrivia(oldField.Type.GetLeadingTrivia()).WithTrailingTrivia(oldField.Type.GetTrailingTrivia())
                        .WithAdditionalAnnotations(Formatter.Annotation);

                    // The declarator list is rebuilt one item at a time. Each declarator
                    // initialized with `new` gets the new type, and the others are kept as they
                    // were. For example, `List<int> a = new List<int>(), b;` becomes
                    // `AdvisableCollection<int> a = new AdvisableCollection<int>(), b;`.
                    var variables = default(SeparatedSyntaxList<VariableDeclaratorSyntax>);
                    foreach (var variable in node.Variables)
                    {
                        var va = variable;
                        if (variable.Initializer != null &&
                            variable.Initializer.Value.Kind() == SyntaxKind.ObjectCreationExpression)
                        {
                            var ex = ((ObjectCreationExpressionSyntax)variable.Initializer.Value).WithType(this.NewType)
                            .WithAdditionalAnnotations(Formatter.Annotation);
                            va = variable.WithInitializer(variable.Initializer.WithValue(ex))
                                .WithLeadingTrivia(oldField.GetLeadingTrivia())
                                .WithTrailingTrivia(oldField.GetTrailingTrivia())
                                .WithAdditionalAnnotations(Formatter.Annotation);
                        }

                        variables = variables.Add(va);
                    }

                    varDeclaration = varDeclaration.WithVariables(variables);

                    return varDeclaration;
                }

                // Other declarations are returned without visiting their children, so assignments
                // inside their initializers are left unchanged.
                return node;
            }

            public override SyntaxNode VisitPropertyDeclaration(PropertyDeclarationSyntax node)
            {
                if (oldProperty != null && node == oldProperty)
                {
                    var propertyDeclaration = oldProperty.WithType(this.NewType).WithLeadingTrivia(oldProperty.GetLeadingTrivia()).WithTrailingTrivia(oldProperty.GetTrailingTrivia())
                        .WithAdditionalAnnotations(Formatter.Annotation);

                    // An initializer such as `= new List<int>();` gets the same type swap; other
                    // initializer expressions are kept as written.
                    if (propertyDeclaration.Initializer != null && propertyDeclaration.Initializer.Value.IsKind(SyntaxKind.ObjectCreationExpression))
                    {
                        var initializerValue = (ObjectCreationExpressionSyntax)propertyDeclaration.Initializer.Value;
                        propertyDeclaration = propertyDeclaration.WithInitializer(propertyDeclaration.Initializer.WithValue(initializerValue.WithType(this.NewType).WithAdditionalAnnotations(Formatter.Annotation)))
                            .WithLeadingTrivia(oldProperty.GetLeadingTrivia())
                            .WithTrailingTrivia(oldProperty.GetTrailingTrivia())
                            .WithAdditionalAnnotations(Formatter.Annotation);
                    }

                    return propertyDeclaration;
                }

                // Unlike other variable declarations, other properties are visited further, so
                // assignments inside their accessors can still be rewritten.
                return base.VisitPropertyDeclaration(node);
            }

            /// <summary>
            /// Handles `x = new ...` and `something.x = new ...`. The node is returned without
            /// visiting its children, so assignments nested inside it are not examined.
            /// </summary>
            public override SyntaxNode VisitAssignmentExpression(AssignmentExpressionSyntax node)
            {
                if (!node.Right.IsKind(SyntaxKind.ObjectCreationExpression))
                    return node;

                IdentifierNameSyntax methodNode;
                switch (node.Left.Kind())
                {
                    case SyntaxKind.IdentifierName:
                        methodNode = (IdentifierNameSyntax)node.Left;
                        break;

                    case SyntaxKind.SimpleMemberAccessExpression:
                        MemberAccessExpressionSyntax m = (MemberAccessExpressionSyntax)node.Left;
                        if (m.Name.IsKind(SyntaxKind.IdentifierName))
                        {
                            methodNode = (IdentifierNameSyntax)m.Name;
                        }
                        else
                        {
                            return node;
                        }
                        break;

                    default:
                        return node;
                }

                // Binds the left side speculatively at the name's position to find the member it
                // refers to.
                SymbolInfo sy = this.semanticModel.GetSpeculativeSymbolInfo(methodNode.SpanStart, node.Left, SpeculativeBindingOption.BindAsExpression);

                // The assignment is rewritten only when that binding gives a single symbol equal
                // to the selected member; ambiguous or unresolved targets are left alone.
                if (sy.CandidateSymbols.Length != 0 || sy.Symbol == null || (!sy.Symbol.Equals(this.codeElement.Symbol)))
                {
                    return node;
                }

                var newRight = (ObjectCreationExpressionSyntax)node.Right;

                // Only the created type changes; arguments and any object or collection
                // initializer stay, so `this.items = new List<int>(other)` becomes `this.items =
                // new AdvisableCollection<int>(other)`.
                return node.WithRight(newRight.WithType(this.NewType).WithAdditionalAnnotations(Formatter.Annotation));
            }

        }
        #endregion
    }
}
