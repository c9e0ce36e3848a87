/*
 * Turns a Visual Basic syntax node into a short display name by visiting it with a Roslyn visitor
 * that returns strings. Each block node (namespace, class, module, structure, enum, interface,
 * method, operator, property, event, accessor) hands off to its header statement, so a block and
 * its statement give the same name. Method-like nodes go through GetMethodName, which adds the
 * parameter list's source text so that overloads get different names. Node kinds without an
 * override fall back to the base visitor's default result, which is null for a string visitor.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    /// <summary>
    /// The class declares no fields, so each result depends only on the node that is passed in.
    /// </summary>
    [Immutable]
    class VisualBasicSyntaxNodeNameVisitor : VisualBasicSyntaxVisitor<string>
    {
        #region NamespaceDeclarationSyntax

        public override string VisitNamespaceStatement(NamespaceStatementSyntax node)
        {
            // The whole qualified name is returned as written, so "Namespace Foo.Bar" gives
            // "Foo.Bar" and not just "Bar".
            return node.Name.ToString();
        }

        public override string VisitNamespaceBlock(NamespaceBlockSyntax node)
        {
            return this.VisitNamespaceStatement(node.NamespaceStatement);
        }

        #endregion

        #region ClassDeclarationSyntax



        public override string VisitClassStatement(ClassStatementSyntax node)
        {
            // Only the identifier token is used, so a generic "Class Box(Of T)" gives "Box"
            // without its type parameter list.
            return node.Identifier.ToString();
        }

        public override string VisitClassBlock(ClassBlockSyntax node)
        {
            return this.VisitClassStatement(node.ClassStatement);
        }

        #endregion

        public override string VisitModuleStatement(ModuleStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitModuleBlock(ModuleBlockSyntax node)
        {
            return this.VisitModuleStatement(node.ModuleStatement);
        }


        public override string VisitStructureStatement(StructureStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitStructureBlock(StructureBlockSyntax node)
        {
            return this.VisitStructureStatement(node.StructureStatement);
        }


        public override string VisitEnumStatement(EnumStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitEnumBlock(EnumBlockSyntax node)
        {
            return this.VisitEnumStatement(node.EnumStatement);
        }

        /// <summary>
        /// Delegates have only a statement form, so there is no matching block override.
        /// </summary>
        public override string VisitDelegateStatement(DelegateStatementSyntax node)
        {
            return node.Identifier.ToString();
        }


        public override string VisitInterfaceStatement(InterfaceStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitInterfaceBlock(InterfaceBlockSyntax node)
        {
            return this.VisitInterfaceStatement(node.InterfaceStatement);
        }


        #region EnumMemberDeclarationSyntax

        /// <summary>
        /// An enum member gives its identifier alone; any "= value" initializer is left out.
        /// </summary>
        public override string VisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }

        #endregion

        #region MethodDeclarationSyntax

        public override string VisitMethodStatement(MethodStatementSyntax node)
        {
            // Unlike the other members, the method name is read with GetIdentifierText rather than
            // ToString before the parameter list is added.
            return this.GetMethodName(node.Identifier.GetIdentifierText(), node.ParameterList);
        }

        public override string VisitMethodBlock(MethodBlockSyntax node)
        {
            return this.VisitMethodStatement(node.SubOrFunctionStatement);
        }


        public override string VisitSubNewStatement(SubNewStatementSyntax node)
        {
            // A Shared Sub New is a type initializer and gets the CLR metadata name ".cctor"; any
            // other Sub New is an instance constructor and gets ".ctor".
            if (node.Modifiers.Any(x => x.Kind() == SyntaxKind.SharedKeyword))
            {
                return this.GetMethodName(".cctor", node.ParameterList);
            }
            else
            {
                return this.GetMethodName(".ctor", node.ParameterList);
            }
        }

        public override string VisitOperatorStatement(OperatorStatementSyntax node)
        {
            // An operator is named by its operator token, for example "+" or "CType", followed by
            // its parameters.
            return this.GetMethodName(node.OperatorToken, node.ParameterList);
        }

        public override string VisitOperatorBlock(OperatorBlockSyntax node)
        {
            return this.VisitOperatorStatement(node.OperatorStatement);
        }

        #endregion

        #region PropertyDeclarationSyntax

        public override string VisitPropertyStatement(PropertyStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitPropertyBlock(PropertyBlockSyntax node)
        {
            return this.VisitPropertyStatement(node.PropertyStatement);
        }

        #endregion

        #region EventDeclarationSyntax

        public override string VisitEventStatement(EventStatementSyntax node)
        {
            return node.Identifier.ToString();
        }

        public override string VisitEventBlock(EventBlockSyntax node)
        {
            return this.VisitEventStatement(node.EventStatement);
        }

        #endregion

        #region AccessorDeclarationSyntax

        public override string VisitAccessorStatement(AccessorStatementSyntax node)
        {
            // An accessor gives only its keyword, such as "Get", "Set" or "AddHandler", without
            // the owning property or event name.
            return node.AccessorKeyword.ToString();
        }


        public override string VisitAccessorBlock(AccessorBlockSyntax node)
        {
            return this.VisitAccessorStatement(node.AccessorStatement);
        }
        #endregion

        #region FieldDeclarationSyntax

        public override string VisitFieldDeclaration(FieldDeclarationSyntax node)
        {
            // A declaration such as "Dim a, b As Integer" declares several names, but only the
            // first declarator's first name, "a", is returned.
            return node.Declarators.First().Names.First().Identifier.ToString();
        }

        #endregion

        #region ParameterSyntax

        public override string VisitParameter(ParameterSyntax node)
        {
            // The identifier here is a modified identifier, so its text keeps array or nullable
            // modifiers, for example "x()" for "x() As Integer".
            return node.Identifier.ToString();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shared formatter for methods, constructors and operators: the name is followed by the
        /// parameter list's own source text.
        /// </summary>
        string GetMethodName(string identifier, ParameterListSyntax parameters)
        {
            return string.Format("{0}({1})", identifier, parameters.ToString());
        }

        /// <summary>
        /// Token overload used by operators: it converts the token to text and then delegates to
        /// the string overload.
        /// </summary>
        string GetMethodName(SyntaxToken identifier, ParameterListSyntax parameters)
        {
            return this.GetMethodName(identifier.ToString(), parameters);
        }

        #endregion
    }
}
