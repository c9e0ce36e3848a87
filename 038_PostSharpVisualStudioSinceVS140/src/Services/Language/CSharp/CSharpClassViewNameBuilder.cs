/*
 * Builds C#-style Class View names for declarations by overriding hooks of
 * ClassViewNameBuilderBase. Constructors, indexers, finalizers and operators get C# spellings
 * here, while other properties and methods are passed to the base builder. Each name is appended
 * to a StringBuilder supplied by the caller. The declaring type is written first, then the member
 * name, then a parameter list through BuildClassViewParameterName using either parentheses or
 * brackets as delimiters. Static tables map operator semantics to C# tokens and framework type
 * names to C# keywords, and a regex recognizes compiler-generated backing fields; all three are
 * exposed to the base class through overridden properties.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;

using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    class CSharpClassViewNameBuilder : ClassViewNameBuilderBase
    {
        /// <summary>
        /// The accessor name is the Semantic enum value's name in lower case, so a value named Get
        /// yields "get".
        /// </summary>
        protected override string GetAccessorName( AccessorDeclarationInfo accessor )
        {
            return accessor.Semantic.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Delimiter pairs for BuildClassViewParameterName: parentheses for constructors and
        /// operators, and brackets for indexer parameters.
        /// </summary>
        private static readonly char[] parenthesis = new char[] { '(', ')' };
        private static readonly char[] brackets = new char[] { '[', ']' };

        /// <summary>
        /// Writes "DeclaringType.ShortName(...)". The constructor is named after the short name of
        /// its declaring type, so a constructor of a type whose full name ends in Foo ends in
        /// ".Foo(...)".
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options )
        {
            string shortTypeName = NameUtils.GetShortTypeName(constructor.DeclaringType.FullName );
            this.BuildClassViewName(stringBuilder, constructor.DeclaringType, options );
            stringBuilder.Append('.');
            stringBuilder.Append(shortTypeName);
            // ForceParenthesis is added to the caller's options for the parameter list of
            // constructors only.
            this.BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis );
        }

       
        /// <summary>
        /// Any property whose member name is "Item" is written in C# indexer form,
        /// "DeclaringType.this[...]". Every other property goes through the base builder unchanged.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options )
        {
            if (property.MemberName == "Item")
            {
                this.BuildClassViewName(stringBuilder, property.DeclaringType, options );
                stringBuilder.Append( ".this" );
                // With IgnoreParameters set, only "Type.this" is written, without brackets.
                if ( (options & ClassViewNameOptions.IgnoreParameters) == 0 )
                     this.BuildClassViewParameterName( stringBuilder, property.GetParameters(), options, brackets );
            }
            else
            {
                base.BuildClassViewName( stringBuilder, property, options );
            }
        }

        /// <summary>
        /// The base output is rewritten after it is built. ".Finalize" is replaced with ".~" plus
        /// the short type name, so a finalizer of type Foo reads "....Foo.~Foo" with the rest of
        /// the base output kept.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options )
        {
            base.BuildClassViewName( stringBuilder, method, options );

            if (method.MemberName == "Finalize")
            {
                stringBuilder.Replace( ".Finalize", ".~" + NameUtils.GetShortTypeName(method.DeclaringType.FullName) );
            }
        }

        /// <summary>
        /// Maps each operator semantic to its C# token, or to a keyword for conversions ("implicit"
        /// and "explicit"). Some tokens repeat, such as "-" for both Subtraction and UnaryNegation,
        /// and "&amp;" for both BitwiseAnd and AddressOf. Lookups use the indexer, so a semantic
        /// missing from this table throws KeyNotFoundException.
        /// </summary>
        private static readonly ImmutableDictionary<OperatorSemantic, string>
            operatorsSemanticToSymbol = ImmutableDictionary.ToImmutableDictionary(new Dictionary<OperatorSemantic, string>
            {
                { OperatorSemantic.Addition, "+" },
                { OperatorSemantic.Subtraction, "-" },
                { OperatorSemantic.Multiply, "*" },
                { OperatorSemantic.Division, "/" },
                { OperatorSemantic.Modulus, "%" },
                { OperatorSemantic.ExclusiveOr, "^" },
                { OperatorSemantic.BitwiseAnd, "&" },
                { OperatorSemantic.BitwiseOr, "|" },
                { OperatorSemantic.LogicalAnd, "&&" },
                { OperatorSemantic.LogicalOr, "||" },
                { OperatorSemantic.Assign, "=" },
                { OperatorSemantic.LeftShift, "<<" },
                { OperatorSemantic.RightShift, ">>" },
                { OperatorSemantic.Equality, "==" },
                { OperatorSemantic.GreaterThan, ">" },
                { OperatorSemantic.LessThan, "<" },
                { OperatorSemantic.Inequality, "!=" },
                { OperatorSemantic.GreaterThanOrEqual, ">=" },
                { OperatorSemantic.LessThanOrEqual, "<=" },
                { OperatorSemantic.MemberSelection, "." },
                { OperatorSemantic.RightShiftAssignment, ">>=" },
                { OperatorSemantic.MultiplicationAssignment, "*=" },
                { OperatorSemantic.PointerToMemberSelection, "->" },
                { OperatorSemantic.SubtractionAssignment, "-=" },
                { OperatorSemantic.ExclusiveOrAssignment, "^=" },
                { OperatorSemantic.LeftShiftAssignment, "<<=" },
                { OperatorSemantic.ModulusAssignment, "%=" },
                { OperatorSemantic.AdditionAssignment, "+=" },
                { OperatorSemantic.BitwiseAndAssignment, "&=" },
                { OperatorSemantic.BitwiseOrAssignment, "|=" },
                { OperatorSemantic.Comma, "," },
                { OperatorSemantic.DivisionAssignment, "/=" },
                { OperatorSemantic.Decrement, "--" },
                { OperatorSemantic.Increment, "++" },
                { OperatorSemantic.UnaryNegation, "-" },
                { OperatorSemantic.UnaryPlus, "+" },
                { OperatorSemantic.LogicalNot, "!" },
                { OperatorSemantic.True, "true" },
                { OperatorSemantic.False, "false" },
                { OperatorSemantic.AddressOf, "&" },
                { OperatorSemantic.OnesComplement, "~" },
                { OperatorSemantic.PointerDereference, "*" },
                { OperatorSemantic.Implicit, "implicit" },
                { OperatorSemantic.Explicit, "explicit" }
            });

        protected override ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol
        {
            get
            {
                return operatorsSemanticToSymbol;
            }
        }

        /// <summary>
        /// Unlike the other overloads, the declaring type is appended as its raw FullName rather
        /// than through BuildClassViewName, so the options do not affect it.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options )
        {
            stringBuilder.Append(@operator.DeclaringType.FullName);
            stringBuilder.Append('.');

            // Conversion operators are recognized by the ConversionFlag bit and written keyword
            // first, for example "T.implicit operator". There are three forms.
            // PrintParametersOfOperator adds " (source, target)". Otherwise, unless
            // IgnoreParameters is set, the form is " Target (params)". With IgnoreParameters
            // alone, nothing follows "operator".
            if ((@operator.Semantic & OperatorSemantic.ConversionFlag) != 0)
            {
                stringBuilder.Append(this.OperatorsSemanticToSymbol[@operator.Semantic]);
                stringBuilder.Append(" operator");
                if ((options & ClassViewNameOptions.PrintParametersOfOperator) != 0)
                {
                    stringBuilder.Append(' ');
                    // Only the first declared parameter is used, followed by the conversion target
                    // type as a second entry. The list reads source then target, and
                    // PrintParametersOfOperator takes precedence over IgnoreParameters.
                    this.BuildClassViewParameterName(stringBuilder, new[] { @operator.GetParameters()[0], @operator.ConversionTypeName }, options, parenthesis);
                }
                else if ((options & ClassViewNameOptions.IgnoreParameters) == 0)
                {
                    stringBuilder.Append(' ');
                    // The target type is written through DirectTypeAliases, so a conversion to
                    // System.Int32 prints "int".
                    this.BuildClassViewTypeName(stringBuilder, @operator.ConversionTypeName, options, this.DirectTypeAliases);
                    stringBuilder.Append(' ');
                    this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
                }
            }
            else
            {
                // Ordinary operators are written as "T.operator+(...)", with no space before the
                // parameter list. Their parameters are not gated by IgnoreParameters in this
                // branch.
                stringBuilder.Append("operator ");
                stringBuilder.Append(this.OperatorsSemanticToSymbol[@operator.Semantic]);
                this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
            }
        }

        /// <summary>
        /// Maps framework type full names to their C# keyword aliases, for example System.Int32 to
        /// int. Type names absent from this table, including generic and array types, are not
        /// covered by it.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> directTypeAliases = ImmutableDictionary.ToImmutableDictionary(new Dictionary<string, string>
                                                                                              {
                                                                                                  { "System.SByte", "sbyte" },
                                                                                                  { "System.Byte", "byte" },
                                                                                                  { "System.Int16", "short" },
                                                                                                  { "System.UInt16", "ushort" },
                                                                                                  { "System.Char", "char" },
                                                                                                  { "System.Int32", "int" },
                                                                                                  { "System.UInt32", "uint" },
                                                                                                  { "System.Int64", "long" },
                                                                                                  { "System.UInt64", "ulong" },
                                                                                                  { "System.Single", "float" },
                                                                                                  { "System.Double", "double" },
                                                                                                  { "System.Decimal", "decimal" },
                                                                                                  { "System.Boolean", "bool" },
                                                                                                  { "System.Object", "object" },
                                                                                                  { "System.String", "string" }
                                                                                              });

        protected override ImmutableDictionary<string, string> DirectTypeAliases
        {
            get
            {
                return directTypeAliases;
            }
        }

        protected override Regex PropertyBackingFieldRegex
        {
            get
            {
                return propertyBackingFieldRegex;
            }
        }

        /// <summary>
        /// Matches compiler-generated auto-property backing field names of the form
        /// "&lt;Name&gt;k__BackingField" and captures Name in the "property" group.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex("<(?<property>\\w+)>k__BackingField");
    }
}
