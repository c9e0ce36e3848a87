/*
 * Adds a Visual Basic attribute either to one declaration or, as an assembly attribute, to a whole
 * file, and adds any Imports the attribute lists. The workspace entry points read the current
 * solution on the GUI thread, run a solution transform on the calling thread, and then apply the
 * result on the GUI thread. Each transform gets a document's syntax root, picks the target node
 * (through VisualBasicSyntaxNodeFinder or the root itself), calls the root-level AddAttribute,
 * formats the annotated nodes and returns a new Solution. Attribute syntax is made by building VB
 * source text and parsing it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.QuickAction;
using static Microsoft.CodeAnalysis.VisualBasic.SyntaxKind;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    internal static class VisualBasicAttributeAdder
    {
        /// <summary>
        /// Returns oldRoot unchanged when oldNode is null or of a kind not listed below; in that
        /// case no Imports are added either. When oldNode is the compilation unit itself, an
        /// assembly attribute is added as text instead of as a syntax node.
        /// </summary>
        public static SyntaxNode AddAttribute(SyntaxNode oldRoot, SyntaxNode oldNode, AttributeDescription attribute)
        {
            if (oldNode == null)
            {
                return oldRoot;
            }

            SyntaxNode newRoot;
            if (!oldNode.IsKind(CompilationUnit))
            {
                // The old leading trivia (comments, indentation) sits on the declaration's first
                // token; after the attribute list is prepended, that trivia would fall between the
                // attribute and the declaration. Stripping it here and restoring it on the new
                // node keeps it above the attribute.
                var newNode = oldNode.WithoutLeadingTrivia();

                // The annotation lets Formatter.Format in the callers reformat only the inserted
                // attribute list and the new Imports.
                AttributeListSyntax attributeListSyntax = CreateAttributeSyntax(attribute).WithAdditionalAnnotations(Formatter.Annotation);

                // Each kind is cast to the concrete syntax type whose AddAttributeLists takes the
                // new list; the four accessor kinds share AccessorStatementSyntax, and Sub and
                // Function share MethodStatementSyntax.
                switch (oldNode.Kind())
                {
                    case SubStatement:
                    case FunctionStatement:
                        newNode = ((MethodStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case SubNewStatement:
                        newNode = ((SubNewStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case InterfaceStatement:
                        newNode = ((InterfaceStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case DelegateSubStatement:
                    case DelegateFunctionStatement:
                        newNode = ((DelegateStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case EnumStatement:
                        newNode = ((EnumStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case ClassStatement:
                        newNode = ((ClassStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case ModuleStatement:
                        newNode = ((ModuleStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case StructureStatement:
                        newNode = ((StructureStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case Parameter:
                        newNode = ((ParameterSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case PropertyStatement:
                        newNode = ((PropertyStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case EventStatement:
                        newNode = ((EventStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case GetAccessorStatement:
                    case SetAccessorStatement:
                    case AddHandlerAccessorStatement:
                    case RemoveHandlerAccessorStatement:
                        newNode = ((AccessorStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case OperatorStatement:
                        newNode = ((OperatorStatementSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    case FieldDeclaration:
                        newNode = ((FieldDeclarationSyntax) newNode).AddAttributeLists(attributeListSyntax);
                        break;
                    default:
                        return oldRoot;
                }

                // The saved trivia now attaches to the new first token, the attribute list's
                // opening '<'.
                newNode = newNode.WithLeadingTrivia(oldNode.GetLeadingTrivia());

                newRoot = oldRoot.ReplaceNode(oldNode, newNode);
            }
            else
            {
                // The attribute text goes on its own line after the full original source, and the
                // whole text is reparsed, so this new root belongs to a fresh tree and carries no
                // formatter annotation.
                StringBuilder builder = new StringBuilder();
                builder.Append(oldRoot.ToFullString());
                builder.Append("\r\n");
                builder.Append(CreateAttributeSourceCode(attribute, true));
                
                newRoot = VisualBasicSyntaxTree.ParseText(builder.ToString()).GetRoot();

            }

            // Each namespace is added only if no existing Imports clause has the same text, e.g.
            // "PostSharp.Patterns" matches an existing clause written exactly that way. The root
            // is re-read from newRoot on every pass, so a namespace listed twice in
            // attribute.Imports is added once.
            foreach (string ns in attribute.Imports)
            {
                if (newRoot.SyntaxTree.GetRoot() is CompilationUnitSyntax root 
                    && root.Imports.SelectMany(imports => imports.ImportsClauses
                                .Select(clause => clause.ToString())).All(clause => clause != ns))
                {
                    newRoot = root.AddImports(SyntaxFactory.ImportsStatement(
                        SyntaxFactory.SeparatedList<ImportsClauseSyntax>(
                        new[] { SyntaxFactory.SimpleImportsClause(SyntaxFactory.ParseName(ns)) }))
                        .WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed)
                        .WithAdditionalAnnotations(Formatter.Annotation));
                }
            }
            return newRoot;
        }

        /// <summary>
        /// Assembly-level entry point; targetFilePath selects the document that receives the
        /// attribute.
        /// </summary>
        internal static void AddAttribute(
         Workspace workspace,
         string targetFilePath,
         AttributeDescription attribute)
        {
            AddAttribute(workspace, attribute, currentSolution => AddAssemblyAttribute(currentSolution, targetFilePath, attribute));
        }

        /// <summary>
        /// The finder locates the target node from codeElement.SyntaxNodeIdentifier; a null result
        /// leaves the root unchanged.
        /// </summary>
        public static SyntaxNode AddAttribute(CompilationUnitSyntax oldRoot, RoslynCodeElement codeElement, AttributeDescription attribute)
        {
            VisualBasicSyntaxNodeFinder visualBasicSyntaxNodeFinder = new VisualBasicSyntaxNodeFinder();
            SyntaxNode methodNode = visualBasicSyntaxNodeFinder.Visit(oldRoot, codeElement.SyntaxNodeIdentifier);
            return AddAttribute(oldRoot, methodNode, attribute);
        }

        /// <summary>
        /// Blocks synchronously on the syntax root and returns a new Solution without applying it;
        /// only nodes carrying Formatter.Annotation are reformatted.
        /// </summary>
        public static Solution AddAttribute(Solution currentSolution, RoslynCodeElement codeElement, AttributeDescription attribute)
        {
            Document currentDocument = currentSolution.GetDocument(codeElement.Document.Id);

            CompilationUnitSyntax oldRoot = (CompilationUnitSyntax) currentDocument.GetSyntaxRootAsync().GetAwaiter().GetResult();

            SyntaxNode newRoot = AddAttribute(oldRoot, codeElement, attribute);

            newRoot = Formatter.Format(newRoot, Formatter.Annotation, currentSolution.Workspace);

            return currentSolution.WithDocumentSyntaxRoot(currentDocument.Id, newRoot);
        }

        public static void AddAttribute(
         Workspace workspace,
         RoslynCodeElement codeElement,
         AttributeDescription attribute
         )
        {
           AddAttribute(workspace, attribute, currentSolution => AddAttribute(currentSolution, codeElement, attribute));
        }

        /// <summary>
        /// Both workspace accesses go through GuiThreadHelper.Invoke with the value 10000, while
        /// transformSolution runs on the calling thread between them. If currentSolution is still
        /// null after the first call, only a trace message is written and nothing is applied.
        /// </summary>
        private static void AddAttribute(
            Workspace workspace,
            AttributeDescription attribute, 
            Func<Solution, Solution> transformSolution)
        {
            Solution currentSolution = null;
            GuiThreadHelper.Invoke(()=> currentSolution = workspace.CurrentSolution, 10000);

            if (currentSolution != null)
            {
                Solution newSolution = transformSolution(currentSolution);

                GuiThreadHelper.Invoke(()=> workspace.TryApplyChanges(newSolution), 10000);
            }
            else
            {
                TraceUtility.TraceInformation("Cannot add attribute, no current solution.");
            }
        }

        private static Solution AddAssemblyAttribute(
            Solution currentSolution, 
            string targetFilePath, 
            AttributeDescription attribute)
        {
            // Single() throws unless exactly one document in the solution has this file path.
            DocumentId currentDocumentId = currentSolution.GetDocumentIdsWithFilePath(targetFilePath).Single();
            Document currentDocument = currentSolution.GetDocument(currentDocumentId);
            
            CompilationUnitSyntax oldRoot = (CompilationUnitSyntax) currentDocument.GetSyntaxRootAsync().GetAwaiter().GetResult();

            // Passing the root as both arguments selects the compilation-unit branch, which
            // appends an assembly attribute.
            SyntaxNode newRoot = AddAttribute(oldRoot, oldRoot, attribute);

            newRoot = Formatter.Format(newRoot, Formatter.Annotation, currentSolution.Workspace);

            return currentSolution.WithDocumentSyntaxRoot(currentDocument.Id, newRoot);
        }

        /// <summary>
        /// Builds VB attribute source text: positional arguments first, then each property as
        /// Key:=Value, all joined with ", ". For example, name Log, arguments ["\"x\""] and
        /// properties {Level: "2"} give &lt;Log("x", Level:=2)&gt;, or &lt;Assembly: Log("x",
        /// Level:=2)&gt; when forAssembly is true. A null Arguments or Properties counts as empty,
        /// and the parentheses are left out when there are no arguments at all.
        /// </summary>
        private static string CreateAttributeSourceCode(AttributeDescription attribute, bool forAssembly)
        {
            StringBuilder attributeTextBuilder = new StringBuilder();
            bool isKeyword = VisualBasicKeywords.IsKeyword(attribute.Name);

            attributeTextBuilder.Append('<');

            if (forAssembly)
            {
                attributeTextBuilder.Append("Assembly: ");
            }

            // A name that is a VB keyword is wrapped in square brackets so it parses as an
            // identifier.
            if (isKeyword)
            {
                attributeTextBuilder.Append('[');
            }

            attributeTextBuilder.Append(attribute.Name);

            if (isKeyword)
            {
                attributeTextBuilder.Append(']');
            }

            IDictionary<string, string> properties = attribute.Properties ?? ImmutableDictionary<string, string>.Empty;

            string[] fullArguments = (attribute.Arguments ?? Enumerable.Empty<string>())
                .Concat(properties.Select((keyValue) => string.Format("{0}:={1}", keyValue.Key, keyValue.Value))).ToArray();

            if (fullArguments.Any())
            {
                attributeTextBuilder.Append('(');

                attributeTextBuilder.Append(string.Join(", ", fullArguments));

                attributeTextBuilder.Append(')');
            }

            attributeTextBuilder.Append('>');

            return attributeTextBuilder.ToString();
        }

        private static AttributeListSyntax CreateAttributeSyntax(AttributeDescription attribute)
        {
            // Parsed alone, the attribute text forms an IncompleteMemberSyntax as the root's first
            // child. Its first attribute list holds the single attribute, which is taken from
            // there.
            AttributeSyntax attributeSyntax = ((IncompleteMemberSyntax) Microsoft.CodeAnalysis.VisualBasic.VisualBasicSyntaxTree
                          .ParseText(CreateAttributeSourceCode(attribute, false)).GetRoot()
                          .ChildNodes().First()).AttributeLists[0].Attributes[0];

            // Return new attribute list. Instead of re-using the one we parsed that may include unnecessary trivia
            return SyntaxFactory.AttributeList(SyntaxFactory.SeparatedList(new[] { attributeSyntax }));


        }
    }
}
