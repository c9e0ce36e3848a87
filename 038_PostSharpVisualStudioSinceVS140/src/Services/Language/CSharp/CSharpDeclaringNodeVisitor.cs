/*
 * Finds the nearest enclosing declaration-like syntax node for a given node. DefaultVisit returns
 * the node itself when its kind is listed, and otherwise climbs recursively through Parent. It
 * returns null if the root is reached without a match.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
	[Immutable]
	class CSharpDeclaringNodeVisitor : CSharpSyntaxVisitor<SyntaxNode>
	{
		public override SyntaxNode DefaultVisit(SyntaxNode node)
		{
			switch (node.Kind())
			{
				// Locals and fields stop at their VariableDeclarator rather than the enclosing
				// declaration statement. Parameters and accessors count as declarations too.
				case SyntaxKind.VariableDeclarator:
				case SyntaxKind.NamespaceDeclaration:
				case SyntaxKind.ClassDeclaration:
				case SyntaxKind.StructDeclaration:
				case SyntaxKind.InterfaceDeclaration:
				case SyntaxKind.EnumDeclaration:
				case SyntaxKind.DelegateDeclaration:
				case SyntaxKind.EnumMemberDeclaration:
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
					return node;
				default:
					// For example, an identifier inside a method body climbs through its
					// statements and block until it reaches the MethodDeclaration.
					return node.Parent != null ? DefaultVisit(node.Parent) : null;
			}
		}
	}
}
