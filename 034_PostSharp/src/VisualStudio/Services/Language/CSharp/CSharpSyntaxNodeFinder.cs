/*
 * Locates a declaration in a C# syntax tree by following a sequence of names held in a
 * SyntaxNodeIdentifier, read with Peek and consumed with Pop. Declaration nodes are named by
 * nameVisitor and must match the next expected name, while all other nodes are searched through
 * without using up a name. Because the walk reads and writes the shared identification across
 * recursive calls, the class keeps per-search state.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
  [ThreadAffine]
  internal class CSharpSyntaxNodeFinder : CSharpSyntaxVisitor<SyntaxNode>
  {
    [Reference]
    private SyntaxNodeIdentifier identification;
    [Child]
    private CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();

    /// <summary>
    /// Returns the first match among root's descendants in child order, or null; identification is
    /// consumed as names match.
    /// </summary>
    public SyntaxNode Visit([Required] SyntaxNode root, [Required] SyntaxNodeIdentifier identification)
    {
      this.identification = identification;

      foreach (var child in root.ChildNodes())
      {
        var syntaxNode = Visit(child);
        if (syntaxNode != null)
        {
          return syntaxNode;
        }
      }

      return null;
    }

    /// <summary>
    /// A declaration whose name differs from Peek yields null without visiting its children, so
    /// that whole subtree is skipped.
    /// </summary>
    private SyntaxNode Visit(string name, SyntaxNode node)
    {
      if (identification.Any() && name == identification.Peek())
      {
        identification.Pop();

        if (identification.Any())
        {
          foreach (var child in node.ChildNodes())
          {
            var res = Visit(child);
            if (res != null)
              return res;
          }

          // Restores the popped name after a failed descent so a later sibling with the same name
          // can still match.
          identification.Push(name);
        }
        else
          return node;
      }

      return null;
    }

    public override SyntaxNode DefaultVisit(SyntaxNode node)
    {
      switch (node.Kind())
      {
        case SyntaxKind.NamespaceDeclaration:
        case SyntaxKind.ClassDeclaration:
        case SyntaxKind.StructDeclaration:
        case SyntaxKind.InterfaceDeclaration:
        case SyntaxKind.EnumDeclaration:
        case SyntaxKind.DelegateDeclaration:
        case SyntaxKind.EnumMemberDeclaration:
        case SyntaxKind.FieldDeclaration:
        case SyntaxKind.EventFieldDeclaration:
        case SyntaxKind.MethodDeclaration:
        case SyntaxKind.OperatorDeclaration:
        case SyntaxKind.ConversionOperatorDeclaration:
        case SyntaxKind.ConstructorDeclaration:
        case SyntaxKind.DestructorDeclaration:
        case SyntaxKind.PropertyDeclaration:
        case SyntaxKind.EventDeclaration:
        case SyntaxKind.IndexerDeclaration:
        case SyntaxKind.GetAccessorDeclaration:
        case SyntaxKind.SetAccessorDeclaration:
        case SyntaxKind.AddAccessorDeclaration:
        case SyntaxKind.RemoveAccessorDeclaration:
        case SyntaxKind.Parameter:
          return Visit(nameVisitor.Visit(node), node);
        default:
          // Non-declaration nodes are transparent: their children are searched with the same
          // expected name.
          foreach (var child in node.ChildNodes())
          {
            var res = Visit(child);
            if (res != null)
              return res;
          }

          return null;
      }
    }
  }
}
