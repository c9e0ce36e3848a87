/*
 * Returns the location of the name token of a Visual Basic declaration statement, so a caller can
 * test whether the caret lies on that name. Node kinds without an override fall to the base
 * visitor's default result, which is null. Declarations that have no identifier map to a keyword
 * or token instead: New for Sub New, the operator token for operators, and the accessor keyword
 * (Get, Set, AddHandler…) for accessors.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    /// <summary>
    /// Gives the location of the name of a Visual Basic declaration (the part the caret must be on for the quick
    /// actions), for each declaration statement that <c>VisualBasicDeclaringNodeVisitor</c> returns. Declared in no
    /// part; the Visual Basic counterpart of <c>CSharpIdentifierLocationVisitor</c>.
    /// </summary>
    [Immutable]
    internal class VisualBasicIdentifierLocationVisitor : VisualBasicSyntaxVisitor<Location>
    {
        /// <summary>
        /// A namespace name may be qualified, as in A.B, so its whole span is returned.
        /// </summary>
        public override Location VisitNamespaceStatement( NamespaceStatementSyntax node ) => node.Name.GetLocation();

        public override Location VisitModuleStatement( ModuleStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitClassStatement( ClassStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitStructureStatement( StructureStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitInterfaceStatement( InterfaceStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitEnumStatement( EnumStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitMethodStatement( MethodStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitSubNewStatement( SubNewStatementSyntax node ) => node.NewKeyword.GetLocation();

        public override Location VisitDelegateStatement( DelegateStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitEventStatement( EventStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitOperatorStatement( OperatorStatementSyntax node ) => node.OperatorToken.GetLocation();

        public override Location VisitPropertyStatement( PropertyStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitAccessorStatement( AccessorStatementSyntax node ) => node.AccessorKeyword.GetLocation();

        /// <summary>
        /// One field statement may declare several names, as in "Dim a, b As Integer, c As String";
        /// SelectMany flattens the declarators and the first name, a, is used. If there is no name,
        /// FirstOrDefault and ?. make the result null.
        /// </summary>
        public override Location VisitFieldDeclaration( FieldDeclarationSyntax node )
            => node.Declarators.SelectMany( d => d.Names ).FirstOrDefault()?.Identifier.GetLocation();

        public override Location VisitModifiedIdentifier( ModifiedIdentifierSyntax node ) => node.Identifier.GetLocation();

        /// <summary>
        /// A parameter's Identifier is a modified identifier (the name plus any array bounds or ?),
        /// so the inner name token is taken.
        /// </summary>
        public override Location VisitParameter( ParameterSyntax node ) => node.Identifier.Identifier.GetLocation();
    }
}
