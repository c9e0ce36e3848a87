/*
 * Rewrites the Visual Basic declaration of one collection field or property, taken from the
 * context's symbol, so that its generic type becomes AdvisableCollection, AdvisableHashSet or
 * AdvisableDictionary with the same type arguments. The nested MyRewriter works out the new type
 * once in its constructor. It then walks the compilation unit and changes the declaration's As
 * clause, its `New` initializer, a property setter's parameter, and assignments of new objects to
 * that member. Rewrite(root) runs that visitor and then adds an Imports statement for
 * PostSharp.Patterns.Collections if the original root lacks one. Rewrite() applies this to the
 * context's own document.
 */
#pragma warning disable 168

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters.VisualBasic
{
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.Formatting;
    using Microsoft.CodeAnalysis.Simplification;
    using Microsoft.CodeAnalysis.VisualBasic;
    using Microsoft.CodeAnalysis.VisualBasic.Syntax;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Extensibility;

    /// <summary>Type defining a rewriter of VB fields.</summary>
    [Immutable]
    internal class VisualBasicChildFieldTypeRewriter : IChildFieldTypeRewriter
    {
        /// <summary>
        /// Supplies the semantic model, the target symbol and the document; marked [Reference] as
        /// shared rather than owned, and read again by the parameterless Rewrite.
        /// </summary>
        [Reference] private readonly RoslynContext context;

        /// <summary>
        /// Marked [Child], so it is owned by this instance; it holds the computed new type and the
        /// original declaration nodes.
        /// </summary>
        [Child] private MyRewriter rewriter;

        /// <summary>Constructor.</summary>
        /// <param name="context">Context.</param>
        public VisualBasicChildFieldTypeRewriter([Required] RoslynContext context)
        {
            this.context = context;
            // The rewriter is built eagerly, so an unsupported declared type (non-generic, or
            // arity other than 1 or 2) makes this constructor throw AssertionFailedException.
            this.rewriter = new MyRewriter(context);
        }

        /// <inheritdoc/>
        public string NewType => this.rewriter.NewType.ToString();

        /// <inheritdoc/>
        public CompilationUnitSyntax Rewrite(CompilationUnitSyntax root)
        {
            // visitor will rewrite all Advisable to concrete implementations
            var newRoot = (CompilationUnitSyntax) this.rewriter.VisitCompilationUnit(root);

            // if using does not exist it needs to be added
            if (this.IsUsingMissing(root))
            {
                // The leading space separates the name from the Imports keyword, and the CRLF ends
                // the new statement's line.
                var mySpace = SyntaxFactory.Space;
                var myEol = SyntaxFactory.CarriageReturnLineFeed;

                const string IMPORT = "PostSharp.Patterns.Collections";
                var importClause = SyntaxFactory.SimpleImportsClause(SyntaxFactory.ParseName(IMPORT).WithLeadingTrivia(mySpace))
                                                .WithTrailingTrivia(myEol);
                var importStatement = SyntaxFactory.ImportsStatement(SyntaxFactory.SeparatedList<ImportsClauseSyntax>(new[] { importClause }));
                // AddImports appends the statement after any existing Imports statements in the
                // rewritten root.
                newRoot = newRoot.AddImports(importStatement);
            }

            // returns rewritten root
            return newRoot;
        }

        /// <summary>
        /// Checks the original root, not the rewritten one; a clause counts only when its text is
        /// exactly the namespace, so an alias form such as "X = PostSharp.Patterns.Collections"
        /// does not.
        /// </summary>
        private bool IsUsingMissing(SyntaxNode root)
        {
            return !root.DescendantNodes().OfType<ImportsStatementSyntax>()
                        .Any(x => x.ImportsClauses.Any(y => y.ToString() == "PostSharp.Patterns.Collections"));
        }

        /// <inheritdoc/>
        public Task<Document> Rewrite()
        {
            // Takes the root from the semantic model's tree so that node identity matches the
            // nodes the rewriter compares against.
            var root = (CompilationUnitSyntax) this.context.SemanticModel.SyntaxTree.GetRoot();
            CompilationUnitSyntax newRoot = this.Rewrite(root);
            // The work is synchronous; the finished document is only wrapped in a completed task.
            return Task.FromResult(this.context.Document.WithSyntaxRoot(newRoot));
        }

        /// <summary>
        /// Visitor that rewrites only the declaration, setter and assignments tied to the context's
        /// symbol and returns every other node unchanged.
        /// </summary>
        [Immutable]
        private class MyRewriter : VisualBasicSyntaxRewriter
        {
            [Reference] private readonly RoslynContext context;

            /// <summary>
            /// Built once from NewType and reused for every replaced As clause and setter
            /// parameter.
            /// </summary>
            [Reference] private readonly SimpleAsClauseSyntax newAsClauseSyntax;

            [Reference] private readonly VariableDeclaratorSyntax oldField;

            [Reference] private readonly PropertyStatementSyntax oldProperty;

            /// <summary>
            /// Passing false to the base keeps the visitor out of structured trivia.
            /// </summary>
            public MyRewriter([Required] RoslynContext context) : base(false)
            {
                this.context = context;
                // For a field the declaring syntax is the identifier inside a declarator, so its
                // parent is taken; for a property the declaring syntax is the property statement
                // itself, and only one of these two casts can succeed.
                this.oldField = this.context.Symbol.DeclaringSyntaxReferences[0].GetSyntax().Parent as VariableDeclaratorSyntax; // FIELD
                this.oldProperty = this.context.Symbol.DeclaringSyntaxReferences[0].GetSyntax() as PropertyStatementSyntax; // PROPERTY

                // If neither cast succeeds, NewType is left null.
                if (this.oldField != null)
                {
                    this.NewType = GetNewType(this.oldField.AsClause);
                }
                else if (this.oldProperty != null)
                {
                    this.NewType = GetNewType(this.oldProperty.AsClause);
                }

                this.newAsClauseSyntax = this.CreateAsClauseSyntax(this.NewType);
            }

            [Reference]
            public TypeSyntax NewType { get; private set; }

            public bool HasImports { get; private set; }

            /// <summary>
            /// Example: an As clause with System.Collections.Generic.Dictionary(Of String, Integer)
            /// gives the right-hand generic name with arity 2, so the result is
            /// AdvisableDictionary(Of String, Integer); HashSet(Of Integer) in any letter case
            /// gives AdvisableHashSet(Of Integer).
            /// </summary>
            private static TypeSyntax GetNewType(AsClauseSyntax oldType)
            {
                GenericNameSyntax genericName = null;
                TypeSyntax tmpOldType = oldType.Type();

                if (tmpOldType.IsKind(SyntaxKind.QualifiedName))
                {
                    // System.Collections.Generic.List(Of Integer)
                    genericName = ((QualifiedNameSyntax) tmpOldType).Right as GenericNameSyntax;
                }
                else if (tmpOldType.IsKind(SyntaxKind.GenericName))
                {
                    // HashSet ( Of Integer ), List(Of Integer)
                    genericName = (GenericNameSyntax) tmpOldType;
                }

                // Reached for simple names, arrays and qualified names whose last part is not
                // generic.
                if (genericName == null)
                {
                    throw new AssertionFailedException($"It is not possible to process non-generic types ({tmpOldType.ToString()})");
                }

                string newName;
                if (genericName.Arity == 1)
                {
                    if (genericName.Identifier.ToString().Equals("HashSet", System.StringComparison.OrdinalIgnoreCase))
                    {
                        newName = "AdvisableHashSet";
                    }
                    else
                    {
                        newName = "AdvisableCollection";
                    }
                }
                else if (genericName.Arity == 2)
                {
                    newName = "AdvisableDictionary";
                }
                else
                {
                    throw new AssertionFailedException($"It is possible to process with types with arity 1 and 2 (oldType: {oldType.ToString()}).");
                }

                // The original type argument list and the old type's trivia are reused so the
                // layout is kept; the Simplifier annotation lets a later simplification pass
                // shorten the name.
                return SyntaxFactory.GenericName(
                                         newName,
                                         genericName.TypeArgumentList)
                                    .WithLeadingTrivia(tmpOldType.GetLeadingTrivia())
                                    .WithTrailingTrivia(tmpOldType.GetTrailingTrivia())
                                    .WithAdditionalAnnotations(Simplifier.Annotation); // simplifies found namespace to short one
            }

            public override SyntaxNode VisitVariableDeclarator(VariableDeclaratorSyntax node)
            {
                // Nodes are compared by reference, which works because the visitor walks the same
                // tree the symbol's declaring syntax came from.
                if (this.oldField != null && node == this.oldField)
                {
                    AsClauseSyntax newAsClause = this.newAsClauseSyntax;
                    // For "Dim x As New List(Of Integer)", the As New form is kept and only the
                    // type of its New expression is replaced.
                    if (this.oldField.AsClause is AsNewClauseSyntax asNewClause && asNewClause.NewExpression is ObjectCreationExpressionSyntax asNewCreation)
                    {
                        newAsClause = asNewClause.WithNewExpression(asNewCreation.WithType(this.NewType));
                    }

                    VariableDeclaratorSyntax returnProp = node.WithAsClause(
                                                                       newAsClause
                                                                           .WithLeadingTrivia(this.oldField.AsClause.GetLeadingTrivia())
                                                                           .WithTrailingTrivia(this.oldField.AsClause.GetTrailingTrivia()))
                                                              .WithLeadingTrivia(this.oldField.GetLeadingTrivia())
                                                              .WithTrailingTrivia(this.oldField.GetTrailingTrivia())
                                                              .WithAdditionalAnnotations(Formatter.Annotation); // annotation for formatter

                    // For "Dim x As List(Of Integer) = New List(Of Integer)", the created type in
                    // the initializer is replaced as well, so the declared and created types
                    // match.
                    if (node.Initializer != null && node.Initializer.Value.IsKind(SyntaxKind.ObjectCreationExpression))
                    {
                        var objectCreationSyntax = (ObjectCreationExpressionSyntax) node.Initializer.Value;

                        returnProp = returnProp
                                     .WithInitializer(
                                          node.Initializer.WithValue(
                                              objectCreationSyntax.WithType(this.NewType)))
                                     .WithLeadingTrivia(this.oldField.GetLeadingTrivia())
                                     .WithTrailingTrivia(this.oldField.GetTrailingTrivia())
                                     .WithAdditionalAnnotations(Formatter.Annotation);
                    }

                    return returnProp;
                }

                return node;
            }

            public override SyntaxNode VisitPropertyStatement(PropertyStatementSyntax node)
            {
                // Reached for property statements that VisitPropertyBlock does not take over, such
                // as auto-implemented properties, whose As New clause or initializer is handled
                // the same way as a field's.
                if (this.oldProperty != null && node == this.oldProperty)
                {
                    AsClauseSyntax newAsClause = this.newAsClauseSyntax;
                    if (this.oldProperty.AsClause is AsNewClauseSyntax asNewClause && asNewClause.NewExpression is ObjectCreationExpressionSyntax asNewCreation)
                    {
                        newAsClause = asNewClause.WithNewExpression(asNewCreation.WithType(this.NewType));
                    }

                    PropertyStatementSyntax returnProp = this.oldProperty
                                                             .WithAsClause(newAsClause)
                                                             .WithLeadingTrivia(this.oldProperty.GetLeadingTrivia())
                                                             .WithTrailingTrivia(this.oldProperty.GetTrailingTrivia())
                                                             .WithAdditionalAnnotations(Formatter.Annotation); // annotation for formatter

                    if (node.Initializer != null && node.Initializer.Value.IsKind(SyntaxKind.ObjectCreationExpression))
                    {
                        var objectCreationSyntax = (ObjectCreationExpressionSyntax) node.Initializer.Value;

                        returnProp = returnProp
                                     .WithInitializer(
                                          this.oldProperty.Initializer.WithValue(
                                              objectCreationSyntax.WithType(this.NewType)))
                                     .WithTrailingTrivia(this.oldProperty.GetTrailingTrivia())
                                     .WithLeadingTrivia(this.oldProperty.GetLeadingTrivia());
                    }

                    return returnProp;
                }

                return node;
            }

            /// <summary>
            /// Visits the PropertyBlock.
            /// It processes also the Set method.
            /// </summary>
            public override SyntaxNode VisitPropertyBlock(PropertyBlockSyntax node)
            {
                // An expanded property is handled here as a whole: the declaration gets the new As
                // clause and the matching block is returned without visiting its children.
                if (this.oldProperty != null && node.PropertyStatement == this.oldProperty)
                {
                    PropertyStatementSyntax declaration = this.oldProperty.WithAsClause(this.newAsClauseSyntax);

                    PropertyBlockSyntax newPropertyBlock = node.WithPropertyStatement(declaration);
                    // The accessor keyword is matched without regard to case; SingleOrDefault
                    // throws if more than one Set accessor is found.
                    AccessorBlockSyntax setBlock = newPropertyBlock.Accessors.SingleOrDefault(x => x.AccessorStatement.AccessorKeyword.ToString().Equals("Set", System.StringComparison.OrdinalIgnoreCase));
                    // A Set written without a parameter list is left alone.
                    if (setBlock != null && setBlock.AccessorStatement.ParameterList != null)
                    {
                        // the setter
                        ParameterSyntax parameterFound = setBlock.AccessorStatement.ParameterList.Parameters.Single().WithAsClause(this.newAsClauseSyntax).WithoutTrailingTrivia();

                        var parameterList = SyntaxFactory.ParameterList(SyntaxFactory.SeparatedList(new[] { parameterFound }));

                        AccessorBlockSyntax newSetBlock =
                            setBlock.WithAccessorStatement(
                                setBlock.AccessorStatement
                                        .WithParameterList(parameterList)
                                        .WithTrailingTrivia(setBlock.AccessorStatement.GetTrailingTrivia()));

                        // setBlock was taken from newPropertyBlock, not from node, so ReplaceNode
                        // can find it in this tree.
                        newPropertyBlock = newPropertyBlock.ReplaceNode(setBlock, newSetBlock);
                    }

                    return newPropertyBlock
                           .WithLeadingTrivia(this.oldProperty.GetLeadingTrivia())
                           .WithTrailingTrivia(this.oldProperty.GetTrailingTrivia())
                           .WithAdditionalAnnotations(Formatter.Annotation); // annotation for formatter
                }

                // Other property blocks are visited normally so their nested nodes are still
                // checked.
                return base.VisitPropertyBlock(node);
            }

            /// <summary>
            /// Visits the AssignmentStatement.
            /// <para />
            /// Code like "this.List = new List(of Integer)" is solved by this visitor method.
            /// </summary>
            public override SyntaxNode VisitAssignmentStatement(AssignmentStatementSyntax node)
            {
                // not creating new object
                if (!node.Right.IsKind(SyntaxKind.ObjectCreationExpression))
                {
                    // Only assignments whose right side is a New expression need a type change.
                    return node;
                }

                IdentifierNameSyntax findAssignedSyntaxIdent;

                // plain assignment - "List = new List(Of Integer)" or
                // qualified name - "this.List = new List(Of Integer)"
                if (node.Left.IsKind(SyntaxKind.IdentifierName))
                {
                    // Plain form, as in "Items = New List(Of Integer)".
                    findAssignedSyntaxIdent = (IdentifierNameSyntax) node.Left;
                }
                else if (node.Left.IsKind(SyntaxKind.SimpleMemberAccessExpression))
                {
                    // Member access form, as in "Me.Items = New List(Of Integer)"; a generic name
                    // after the dot is not rewritten.
                    var member = (MemberAccessExpressionSyntax) node.Left;
                    if (member.Name.IsKind(SyntaxKind.IdentifierName))
                    {
                        findAssignedSyntaxIdent = (IdentifierNameSyntax) member.Name;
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

                // Binds the left side speculatively at the identifier's position to find which
                // symbol the assignment targets.
                SymbolInfo symbolInfo =
                    this.context.SemanticModel.GetSpeculativeSymbolInfo(findAssignedSyntaxIdent.SpanStart, node.Left, default(SpeculativeBindingOption));
                // Skipped when binding is ambiguous (candidate symbols present), unresolved, or
                // resolves to any symbol other than the target member.
                if (symbolInfo.CandidateSymbols.Length != 0 || symbolInfo.Symbol == null || !symbolInfo.Symbol.Equals(this.context.Symbol))
                {
                    return node;
                }

                // Only the created type changes; the constructor arguments and any initializer are
                // kept.
                ObjectCreationExpressionSyntax assignedSyntax =
                    ((ObjectCreationExpressionSyntax) node.Right).WithType(this.NewType).WithAdditionalAnnotations(Formatter.Annotation);

                return node.WithRight(assignedSyntax);
            }

            private SimpleAsClauseSyntax CreateAsClauseSyntax(TypeSyntax newType)
            {
                // The leading space keeps the type separated from the As keyword.
                return SyntaxFactory.SimpleAsClause(newType.WithLeadingTrivia(SyntaxFactory.Space));
            }
        }
    }
}

#pragma warning restore 168
