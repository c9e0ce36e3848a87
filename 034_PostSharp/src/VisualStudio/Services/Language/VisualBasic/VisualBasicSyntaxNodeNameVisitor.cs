/*
 * Maps a Visual Basic declaration node to a short display name, returning null for any node kind
 * not overridden here, since the base visitor's default result for a string visitor is null. Each
 * block override forwards to its header statement, so a block and its statement yield the same
 * name. Types, properties, events, enum members and parameters give their identifier, while
 * methods, constructors and operators append their parameter list.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    /// <summary>
    /// The visitor holds no fields, so a single instance can serve any number of calls.
    /// </summary>
    [Immutable]
    internal class VisualBasicSyntaxNodeNameVisitor : VisualBasicSyntaxVisitor<string>
    {
        /// <summary>
        /// The name is printed as written, so a dotted declaration such as Namespace A.B yields
        /// "A.B", not just the last part.
        /// </summary>
        public override string VisitNamespaceStatement(NamespaceStatementSyntax node) => node.Name.ToString();

        /// <summary>
        /// Blocks carry no name of their own; like the other block overrides, this reads the header
        /// statement, so callers may pass either node.
        /// </summary>
        public override string VisitNamespaceBlock(NamespaceBlockSyntax node) => this.VisitNamespaceStatement(node.NamespaceStatement);

        public override string VisitClassStatement(ClassStatementSyntax node) => node.Identifier.ToString();

        public override string VisitClassBlock(ClassBlockSyntax node) => this.VisitClassStatement(node.ClassStatement);

        public override string VisitModuleStatement(ModuleStatementSyntax node) => node.Identifier.ToString();

        public override string VisitModuleBlock(ModuleBlockSyntax node) => this.VisitModuleStatement(node.ModuleStatement);

        public override string VisitStructureStatement(StructureStatementSyntax node) => node.Identifier.ToString();
        
        public override string VisitStructureBlock(StructureBlockSyntax node) => this.VisitStructureStatement(node.StructureStatement);

        public override string VisitEnumStatement(EnumStatementSyntax node) => node.Identifier.ToString();

        public override string VisitEnumBlock(EnumBlockSyntax node) => this.VisitEnumStatement(node.EnumStatement);

        public override string VisitDelegateStatement(DelegateStatementSyntax node) => node.Identifier.ToString();

        public override string VisitInterfaceStatement(InterfaceStatementSyntax node) => node.Identifier.ToString();

        public override string VisitInterfaceBlock(InterfaceBlockSyntax node) => this.VisitInterfaceStatement(node.InterfaceStatement);

        public override string VisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node) => node.Identifier.ToString();

        /// <summary>
        /// Parameters are part of the name so that overloads sharing an identifier still get
        /// distinct names.
        /// </summary>
        public override string VisitMethodStatement(MethodStatementSyntax node) => 
            this.GetMethodName(node.Identifier.GetIdentifierText(), node.ParameterList);

        public override string VisitMethodBlock(MethodBlockSyntax node) => this.VisitMethodStatement(node.SubOrFunctionStatement);

        /// <summary>
        /// Shared constructors become ".cctor" and all others ".ctor", the metadata names for
        /// static and instance constructors, so a Shared Sub New and an instance Sub New with the
        /// same parameters stay distinct.
        /// </summary>
        public override string VisitSubNewStatement(SubNewStatementSyntax node) => 
            node.Modifiers.Any(x => x.Kind() == SyntaxKind.SharedKeyword) ? 
                this.GetMethodName(".cctor", node.ParameterList) : 
                this.GetMethodName(".ctor", node.ParameterList);

        /// <summary>
        /// The operator token's text stands in for the identifier, so Operator + gives a name
        /// starting with "+".
        /// </summary>
        public override string VisitOperatorStatement(OperatorStatementSyntax node) =>
            this.GetMethodName(node.OperatorToken, node.ParameterList);
        
        public override string VisitOperatorBlock(OperatorBlockSyntax node) => this.VisitOperatorStatement(node.OperatorStatement);

        public override string VisitPropertyStatement(PropertyStatementSyntax node) => node.Identifier.ToString();

        public override string VisitPropertyBlock(PropertyBlockSyntax node) => this.VisitPropertyStatement(node.PropertyStatement);

        public override string VisitEventStatement(EventStatementSyntax node) => node.Identifier.ToString();

        public override string VisitEventBlock(EventBlockSyntax node) => this.VisitEventStatement(node.EventStatement);

        /// <summary>
        /// Accessors take the keyword text, such as Get, Set or AddHandler, because they have no
        /// identifier.
        /// </summary>
        public override string VisitAccessorStatement(AccessorStatementSyntax node) => node.AccessorKeyword.ToString();

        public override string VisitAccessorBlock(AccessorBlockSyntax node) => this.VisitAccessorStatement(node.AccessorStatement);

        /// <summary>
        /// Only the first name of the first declarator is used, so Dim a, b As Integer is named
        /// "a".
        /// </summary>
        public override string VisitFieldDeclaration(FieldDeclarationSyntax node) => node.Declarators.First().Names.First().Identifier.ToString();

        public override string VisitParameter(ParameterSyntax node) => node.Identifier.ToString();

        /// <summary>
        /// The parameter list's text is placed inside the added parentheses; a null list, as for a
        /// method declared without parentheses, gives "Name()".
        /// </summary>
        private string GetMethodName(string identifier, ParameterListSyntax parameters) => $"{identifier}({parameters})";

        private string GetMethodName(SyntaxToken identifier, ParameterListSyntax parameters) => this.GetMethodName(identifier.ToString(),parameters);
    }
}
