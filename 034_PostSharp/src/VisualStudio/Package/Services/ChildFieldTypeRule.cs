/*
 * Turns a field or property that carries the child attribute and is declared as a List,
 * Collection, ObservableCollection or Dictionary into an error diagnostic, and offers a quick
 * action that retypes it as AdvisableCollection or AdvisableDictionary. The rule's properties
 * supply the diagnostic's id, title, message and severity, and GetMessageArguments fills the
 * message's placeholder. The action instance builds a syntax rewriter as soon as it is created, so
 * the new type is already known when the caption is shown. When the change is requested, the
 * rewriter walks the whole compilation unit once, replacing the declared type and matching `new`
 * expressions. A using directive for the collections namespace is added afterwards only if the
 * walk did not find one.
 */
namespace PostSharp.VisualStudio.Package.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Formatting;
    using Microsoft.CodeAnalysis.Rename;
    using Microsoft.CodeAnalysis.Simplification;

    using PostSharp.Extensibility;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.VisualStudio.Package.View.Diagnostics;
    using PostSharp.VisualStudio.Services.NuGet.PackageSpec;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.Services.QuickAction.Filters;

    /// <summary>
    /// Exported so the quick-action infrastructure can discover the rule; as an
    /// IQuickActionDiagnostic it also supplies the text and severity of the diagnostic it reports.
    /// </summary>
    [Export(typeof(IQuickActionRule))]
    internal class ChildFieldTypeRule : QuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Limits the rule to instance fields and properties, then adds one filter for the child
        /// attribute and a second filter for the declared collection type.
        /// </summary>
        public ChildFieldTypeRule()
            : base(
                Model40Package.Compatibility,
                MulticastTargets.Field | MulticastTargets.Property,
                MulticastAttributes.Instance)
        {
            this.AddFilter(new CustomAttributeFilter("PostSharp.Patterns.Model.ChildAttribute"));

            // The OrFilter accepts a location whose type is any one of the four open generic types
            // named here, such as List<> or Dictionary<,>.
            this.AddFilter(
                new OrFilter(
                    new LocationTypeFilter(typeof(List<>).FullName),
                    new LocationTypeFilter(typeof(System.Collections.ObjectModel.Collection<>).FullName),
                    new LocationTypeFilter(typeof(System.Collections.ObjectModel.ObservableCollection<>).FullName),
                    new LocationTypeFilter(typeof(Dictionary<,>).FullName)));
        }

        public string Id => "COM1234";

        public string MessageFormat
            =>
                "The type of {0} is invalid. Child fields or properties must use AdvisableCollection and AdvisableDictionary as the only collection types. "
                + "Alternatively the type of the field or property can be an interface, as long as it is assigned to a AdvisableCollection or AdvisableDictionary at runtime.";

        public SeverityType Severity => SeverityType.Error;

        public string Title => "Invalid field type.";

        /// <summary>
        /// The single argument fills the {0} placeholder in MessageFormat, so the message names the
        /// offending field or property.
        /// </summary>
        public object[] GetMessageArguments(QuickActionContext context)
        {
            return new object[] { context.DeclarationDisplayName };
        }

        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new Action(this));
        }

        /// <summary>
        /// The one quick action the rule offers; each use creates an ActionInstance bound to the
        /// current Roslyn context.
        /// </summary>
        private class Action : QuickAction
        {
            public Action(ChildFieldTypeRule rule)
                : base(rule, "Change type to AdvisableCollection or AdvisableDictionary")
            {
                // Sets the action's default visibility to Invisible.
                this.DefaultVisibility = QuickActionVisibility.Invisible;
            }

            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                // The cast requires the context to be a RoslynContext; any other
                // QuickActionContext throws InvalidCastException here.
                return new ActionInstance(this, (RoslynContext)context);
            }
        }

        /// <summary>
        /// Holds the rewriter for one symbol and applies it to that symbol's document on request.
        /// </summary>
        private class ActionInstance : PsCodeAction
        {
            private static readonly GenericNameSyntax advisableCollectionSyntax = SyntaxFactory.GenericName("AdvisableCollection");

            private static readonly GenericNameSyntax advisableDictionarySyntax = SyntaxFactory.GenericName("AdvisableDictionary");

            /// <summary>
            /// The leading space on the name and the trailing CRLF make the added directive print
            /// as its own `using PostSharp.Patterns.Collections;` line.
            /// </summary>
            private static readonly UsingDirectiveSyntax usingDirectiveSyntax =
                SyntaxFactory.UsingDirective(SyntaxFactory.IdentifierName("PostSharp.Patterns.Collections").WithLeadingTrivia(SyntaxFactory.Space))
                             .WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed);

            private readonly RoslynContext context;

            private readonly MyRewriter rewriter;

            public ActionInstance(Action parent, RoslynContext context)
                : base(parent)
            {
                this.context = context;
                // Creating the rewriter here computes NewType at once, which Caption reads before
                // any document change is made.
                this.rewriter = new MyRewriter(this.context);
            }

            protected override System.Threading.Tasks.Task<Document> GetChangedDocumentAsync(System.Threading.CancellationToken cancellationToken)
            {
                var root = (CompilationUnitSyntax)this.context.SemanticModel.SyntaxTree.GetRoot();

                // The root is taken from the semantic model's own tree, so the rewriter's
                // reference comparisons against the stored declaration nodes can match.
                var rewrittenRoot = (CompilationUnitSyntax)this.rewriter.VisitCompilationUnit(root);

                // HasUsing is set only while the tree is visited, so this check must come after
                // VisitCompilationUnit.
                if (!rewriter.HasUsing)
                {
                    rewrittenRoot = rewrittenRoot.AddUsings(usingDirectiveSyntax);
                }

                var document = this.context.Document.WithSyntaxRoot(rewrittenRoot);

                return System.Threading.Tasks.Task.FromResult(document);
            }

            /// <summary>
            /// Shows the concrete replacement, for example "Change type to
            /// AdvisableCollection&lt;string&gt;".
            /// </summary>
            public override string Caption => "Change type to " + this.rewriter.NewType.ToFullString();

            /// <summary>
            /// Rewrites the declaration of the context symbol and any `x = new ...` assignment to
            /// it, and records whether the collections using directive is already present.
            /// </summary>
            private class MyRewriter : CSharpSyntaxRewriter
            {
                private readonly RoslynContext context;

                private readonly VariableDeclarationSyntax oldField;

                private readonly PropertyDeclarationSyntax oldProperty;

                public TypeSyntax NewType { get; private set; }

                public bool HasUsing { get; private set; }

                /// <summary>
                /// Passing false to the base constructor keeps the rewriter out of structured
                /// trivia.
                /// </summary>
                public MyRewriter(RoslynContext context)
                    : base(false)
                {
                    this.context = context;

                    // For a field the declaring syntax is a variable declarator, so its parent is
                    // the declaration that holds the type; for a property the syntax is the
                    // property declaration itself.
                    this.oldField = this.context.Symbol.DeclaringSyntaxReferences[0].GetSyntax().Parent as VariableDeclarationSyntax;
                    this.oldProperty = this.context.Symbol.DeclaringSyntaxReferences[0].GetSyntax() as PropertyDeclarationSyntax;
                    if (this.oldField != null)
                    {
                        // The cast requires the declared type to be written as a generic name such
                        // as List<int>.
                        NewType = GetNewType((GenericNameSyntax)this.oldField.Type);
                    }
                    else if (this.oldProperty != null)
                    {
                        NewType = GetNewType((GenericNameSyntax)this.oldProperty.Type);
                    }
                }

                /// <summary>
                /// Keeps the original type arguments: List&lt;string&gt; becomes
                /// AdvisableCollection&lt;string&gt;, and Dictionary&lt;int, string&gt; becomes
                /// AdvisableDictionary&lt;int, string&gt;.
                /// </summary>
                private static TypeSyntax GetNewType(GenericNameSyntax oldType)
                {
                    TypeSyntax newTypeSyntax = null;

                    if (oldType.Arity == 1)
                    {
                        newTypeSyntax = advisableCollectionSyntax.AddTypeArgumentListArguments(oldType.TypeArgumentList.Arguments[0]);
                    }
                    else if (oldType.Arity == 2)
                    {
                        newTypeSyntax =
                            advisableDictionarySyntax.AddTypeArgumentListArguments(
                                                         oldType.TypeArgumentList.Arguments[0],
                                                         oldType.TypeArgumentList.Arguments[1]);
                    }
                    else
                    {
                        // Any other arity has no advisable counterpart, so it is reported as an
                        // assertion failure.
                        throw new Sdk.AssertionFailedException(string.Format("It is possible to process with types with arity 1 and 2 (oldType: {0}).", oldType));
                    }

                    // The simplifier annotation marks the new type so the simplifier can reduce
                    // how it is written.
                    return newTypeSyntax.WithAdditionalAnnotations(Simplifier.Annotation);
                }

                public override SyntaxNode VisitUsingDirective(UsingDirectiveSyntax node)
                {
                    // Matches on the full text of the name, including its trivia.
                    if (node.Name.ToFullString() == "PostSharp.Patterns.Collections")
                    {
                        this.HasUsing = true;
                    }

                    return base.VisitUsingDirective(node);
                }

                public override SyntaxNode VisitVariableDeclaration(VariableDeclarationSyntax node)
                {
                    // Uses reference equality, so only the exact declaration node found in the
                    // constructor is changed; every other declaration is returned unvisited.
                    if (this.oldField != null && node == this.oldField)
                    {
                        // The old type's trivia is moved onto the declaration so the new type
                        // keeps the spacing of the old one.
                        var changedField =
                            this.oldField
                                .WithType(NewType)
                                .WithLeadingTrivia(this.oldField.Type.GetLeadingTrivia())
                                .WithTrailingTrivia(this.oldField.Type.GetTrailingTrivia())
                                .WithAdditionalAnnotations(Formatter.Annotation);

                        var variables = new SeparatedSyntaxList<VariableDeclaratorSyntax>();

                        // Each declarator keeps its name, and only `new` initializers get the new
                        // type: `List<int> a = new List<int>(), b;` becomes
                        // `AdvisableCollection<int> a = new AdvisableCollection<int>(), b;`.
                        foreach (var field in node.Variables)
                        {
                            var changedVariable = field;

                            if (field.Initializer != null && field.Initializer.Value.CSharpKind() == SyntaxKind.ObjectCreationExpression)
                            {
                                var objectCreationExpressionSyntax = (ObjectCreationExpressionSyntax)field.Initializer.Value;
                                changedVariable =
                                    field.WithInitializer(
                                        field.Initializer.WithValue(
                                            objectCreationExpressionSyntax.WithType(NewType).WithAdditionalAnnotations(Formatter.Annotation)));
                            }

                            variables = variables.Add(changedVariable);
                        }

                        changedField = changedField.WithVariables(variables);
                        return changedField;
                    }
                    else
                    {
                        return node;
                    }
                }

                public override SyntaxNode VisitPropertyDeclaration(PropertyDeclarationSyntax node)
                {
                    if (this.oldProperty != null && node == this.oldProperty)
                    {
                        // The base visit runs first so assignments inside the accessors are
                        // rewritten; the property's original leading and trailing trivia are then
                        // put back.
                        var changedProperty =
                            ((PropertyDeclarationSyntax)base.VisitPropertyDeclaration(node)).WithType(NewType)
                                .WithLeadingTrivia(this.oldProperty.GetLeadingTrivia())
                                .WithTrailingTrivia(this.oldProperty.GetTrailingTrivia())
                                .WithAdditionalAnnotations(Formatter.Annotation);

                        return changedProperty;
                    }
                    else
                    {
                        return base.VisitPropertyDeclaration(node);
                    }
                }

                /// <summary>
                /// Rewrites only assignments whose right side is a `new` expression and whose left
                /// side is a plain name or a member access ending in a plain name, such as `items`
                /// or `this.items`.
                /// </summary>
                public override SyntaxNode VisitAssignmentExpression(AssignmentExpressionSyntax node)
                {
                    if (node.Right.CSharpKind() != SyntaxKind.ObjectCreationExpression)
                    {
                        return node;
                    }

                    IdentifierNameSyntax name;
                    if (node.Left.CSharpKind() == SyntaxKind.IdentifierName)
                    {
                        name = (IdentifierNameSyntax)node.Left;
                    }
                    else if (node.Left.CSharpKind() == SyntaxKind.SimpleMemberAccessExpression)
                    {
                        var memberAccess = (MemberAccessExpressionSyntax)node.Left;
                        if (memberAccess.Name.CSharpKind() == SyntaxKind.IdentifierName)
                        {
                            name = (IdentifierNameSyntax)memberAccess.Name;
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

                    // Binds the left side as an expression at the name's position to find which
                    // symbol it refers to.
                    var speculativeSymbolInfo = this.context.SemanticModel.GetSpeculativeSymbolInfo(name.SpanStart, node.Left, SpeculativeBindingOption.BindAsExpression);

                    // Rewrites only when binding is unambiguous and hits the rule's own symbol, so
                    // `this.Items = new List<Foo>()` becomes `this.Items = new
                    // AdvisableCollection<Foo>()`, while assignments to other members are left
                    // alone.
                    if (speculativeSymbolInfo.CandidateSymbols.Length == 0 && this.context.Symbol.Equals(speculativeSymbolInfo.Symbol))
                    {
                        var oldValue = (ObjectCreationExpressionSyntax)node.Right;

                        return
                            node.WithRight(
                                oldValue.WithType(NewType)
                                    .WithAdditionalAnnotations(Formatter.Annotation));
                    }
                    else
                    {
                        return node;
                    }
                }
            }
        }
    }
}
