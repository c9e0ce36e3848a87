/*
 * Gives class-view names their Visual Basic spelling on top of the shared name builder. It
 * supplies three things: a table from operator semantics to VB operator tokens, a table from CLR
 * type names to VB type keywords, and a backing-field pattern. Its overrides either write
 * VB-specific parts directly or rewrite the base output by text replacement. Constructors become
 * New, generic brackets become (Of ...), ref and out become ByRef, and array brackets become ().
 * Operators are written as "Operator X", or as "Widening/Narrowing Operator CType" for
 * conversions.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PostSharp.VisualStudio.Services.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    internal class VisualBasicClassViewNameBuilder : ClassViewNameBuilderBase
    {
        /// <summary>
        /// Delimiters passed to BuildClassViewParameterName for constructor parameter lists.
        /// </summary>
        private static readonly char[] parenthesis = { '(', ')' };

        /// <summary>
        /// Used by the operator overload to choose a symbol. A semantic missing from this map falls
        /// back to method-style naming.
        /// </summary>
        private static readonly ImmutableDictionary<OperatorSemantic, string> operatorsSemanticToSymbol =
            new[]
            {
                new { Semantic = OperatorSemantic.Plus, Symbol = "+" },
                new { Semantic = OperatorSemantic.Minus, Symbol = "-" },
                new { Semantic = OperatorSemantic.Multiply, Symbol = "*" },
                new { Semantic = OperatorSemantic.Divide, Symbol = "/" },
                new { Semantic = OperatorSemantic.Modulus, Symbol = "Mod" },
                new { Semantic = OperatorSemantic.ExclusiveOr, Symbol = "Xor" },
                new { Semantic = OperatorSemantic.BitwiseAnd, Symbol = "And" },
                new { Semantic = OperatorSemantic.BitwiseOr, Symbol = "Or" },
                new { Semantic = OperatorSemantic.LeftShift, Symbol = "And" },
                new { Semantic = OperatorSemantic.RightShift, Symbol = "Or" },
                new { Semantic = OperatorSemantic.Equality, Symbol = "=" },
                new { Semantic = OperatorSemantic.ShiftLeft, Symbol = "<<" },
                new { Semantic = OperatorSemantic.ShiftRight, Symbol = ">>" },
                new { Semantic = OperatorSemantic.Assignment, Symbol = "=" },
                new { Semantic = OperatorSemantic.GreaterThan, Symbol = ">" },
                new { Semantic = OperatorSemantic.LesserThan, Symbol = "<" },
                new { Semantic = OperatorSemantic.Inequality, Symbol = "<>" },
                new { Semantic = OperatorSemantic.GreaterThanOrEqual, Symbol = ">=" },
                new { Semantic = OperatorSemantic.LesserThanOrEqual, Symbol = "<=" },
                new { Semantic = OperatorSemantic.MemberSelection, Symbol = "." },
                new { Semantic = OperatorSemantic.RightShiftAssignment, Symbol = ">>=" },
                new { Semantic = OperatorSemantic.MultiplicationAssignment, Symbol = "*=" },
                new { Semantic = OperatorSemantic.PointerToMemberSelection, Symbol = "." },
                new { Semantic = OperatorSemantic.SubtractionAssignment, Symbol = "-=" },
                new { Semantic = OperatorSemantic.LeftShiftAssignment, Symbol = "<<=" },
                new { Semantic = OperatorSemantic.AdditionAssignment, Symbol = "+=" },
                new { Semantic = OperatorSemantic.Comma, Symbol = "," },
                new { Semantic = OperatorSemantic.DivisionAssignment, Symbol = "/=" },
                new { Semantic = OperatorSemantic.UnaryMinus, Symbol = "-" },
                new { Semantic = OperatorSemantic.UnaryPlus, Symbol = "+" },
                new { Semantic = OperatorSemantic.LogicalNot, Symbol = "Not" },
                new { Semantic = OperatorSemantic.True, Symbol = "True" },
                new { Semantic = OperatorSemantic.False, Symbol = "False" },
                new { Semantic = OperatorSemantic.AddressOf, Symbol = "AddressOf" },
                new { Semantic = OperatorSemantic.OnesComplement, Symbol = "Not" },
                new { Semantic = OperatorSemantic.Widening, Symbol = "Widening" },
                new { Semantic = OperatorSemantic.Narrowing, Symbol = "Narrowing" }
            }.ToImmutableDictionary(t => t.Semantic, t => t.Symbol);
            /// <summary>
            /// Maps full CLR type names to Visual Basic type keywords, for example System.Int32 to
            /// Integer, and is exposed to the base through DirectTypeAliases.
            /// </summary>
            private static readonly ImmutableDictionary<string, string> directTypeAliases =
             new[]
             {
                 new { Type = "System.SByte", Name = "SByte" },
                 new { Type = "System.Byte", Name = "Byte" },
                 new { Type = "System.Int16", Name = "Short" },
                 new { Type = "System.UInt16", Name = "UShort" },
                 new { Type = "System.Char", Name = "Char" },
                 new { Type = "System.Int32", Name = "Integer" },
                 new { Type = "System.UInt32", Name = "UInteger" },
                 new { Type = "System.Int64", Name = "Long" },
                 new { Type = "System.UInt64", Name = "ULong" },
                 new { Type = "System.Single", Name = "Single" },
                 new { Type = "System.Double", Name = "Double" },
                 new { Type = "System.Decimal", Name = "Decimal" },
                 new { Type = "System.Boolean", Name = "Boolean" },
                 new { Type = "System.Object", Name = "Object" },
                 new { Type = "System.String", Name = "String" },
             }.ToImmutableDictionary(t => t.Type, t => t.Name);

        protected override ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol => operatorsSemanticToSymbol;

        protected override ImmutableDictionary<string, string> DirectTypeAliases => directTypeAliases;

        /// <summary>
        /// Captures the text after an underscore as the property name, so "_Count" yields Count.
        /// The pattern is not anchored, so a match can start in the middle of a name.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex(@"_(?<property>\w+)");

        protected override Regex PropertyBackingFieldRegex
        {
            get { return propertyBackingFieldRegex; }
        }

        /// <summary>
        /// Writes the declaring type's name, then ".New", then the parameters. DoNotAddReturnType
        /// is forced because constructors have no return type.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options)
        {
            BuildClassViewName(stringBuilder, constructor.DeclaringType, options);

            stringBuilder.Append('.');


            stringBuilder.Append("New");

            BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.DoNotAddReturnType, parenthesis);
        }

        protected override string GetAccessorName(AccessorDeclarationInfo accessor)
        {
            // Uses the accessor semantic's enum name as the accessor name.
            return accessor.Semantic.ToString();
        }

        /// <summary>
        /// The replacement runs over the whole builder, so any angle brackets already in it are
        /// converted too. For example, "Dictionary&lt;K, List&lt;T&gt;&gt;" becomes "Dictionary(Of
        /// K, List(Of T))".
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options)
        {
            base.BuildClassViewName(stringBuilder, declaration, options);

            stringBuilder.Replace("<", "(Of ");
            stringBuilder.Replace(">", ")");
        }

        public override void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
        {
            // The replacements also scan the whole builder. For example, "ref x" becomes "ByRef x"
            // and "Integer[]" becomes "Integer()".
            base.BuildClassViewName(stringBuilder, method, options);

            stringBuilder.Replace("out ", "ByRef ");
            stringBuilder.Replace("ref ", "ByRef ");
            stringBuilder.Replace("[]", "()");

        }

        public override void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options)
        {
            // Semantics without a VB symbol are named as ordinary methods through the cast
            // overload.
            if (!OperatorsSemanticToSymbol.TryGetValue(@operator.Semantic, out var operatorSymbol))
            {
                BuildClassViewName(stringBuilder, (MethodDeclarationInfo)@operator, options);
                return;
            }

            // The declaring type is written from FullName directly, without the generic or alias
            // rewriting of the other overloads.
            stringBuilder.Append(@operator.DeclaringType.FullName);
            stringBuilder.Append('.');

            // A conversion operator is named after its mapped symbol followed by "Operator CType",
            // for example "Ns.T.Widening Operator CType(...)". Its parameters are always written.
            if (@operator.Semantic.HasFlag(OperatorSemantic.Implicit) ||
               @operator.Semantic.HasFlag(OperatorSemantic.Explicit))
            {
                stringBuilder.Append(OperatorsSemanticToSymbol[@operator.Semantic]);
                stringBuilder.Append(" Operator CType");
                this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, Parenthesis);

                return;
            }

            // A non-conversion operator is written as "Operator " plus its symbol. For example,
            // Plus gives "Ns.T.Operator +".
            stringBuilder.Append("Operator ");
            stringBuilder.Append(OperatorsSemanticToSymbol[@operator.Semantic]);

            // C# should not get accessors from VB.NET operators
            if ((options & ClassViewNameOptions.OnlyAccessor) != 0)
            {
                throw new NotSupportedException();
            }
            else if ((options & ClassViewNameOptions.DoNotAddParameterNames) == 0)
            {
                // Parameters are appended only when DoNotAddParameterNames is not set. Otherwise
                // the name ends at the operator symbol.
                this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, Parenthesis);
            }
        }
    }
}
