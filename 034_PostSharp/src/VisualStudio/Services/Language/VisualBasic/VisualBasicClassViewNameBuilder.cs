/*
 * Produces Visual Basic spellings of class-view names by giving ClassViewNameBuilderBase language
 * tables and rewriting its output. The overridden properties supply the operator symbol map,
 * keyword aliases for framework types and the backing-field pattern. The general and method
 * overloads let the base build a name, then replace C#-style text in the StringBuilder: angle
 * brackets, out/ref and array brackets. Constructors and operators are written here with New and
 * CType syntax.
 */
using PostSharp.VisualStudio.Model.Code;
using System;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic;

internal class VisualBasicClassViewNameBuilder : ClassViewNameBuilderBase
{
    /// <summary>
    /// Passed for constructors so their parameter list is written with ( and ).
    /// </summary>
    private static readonly char[] parenthesis = new[] { '(', ')' };

    /// <summary>
    /// Bitwise and logical forms of And/Or share one keyword. Implicit and Explicit map to Widening
    /// and Narrowing, which the conversion branch writes before Operator CType.
    /// </summary>
    private static readonly ImmutableDictionary<OperatorSemantic, string> operatorsSemanticToSymbol =
        new System.Collections.Generic.Dictionary<OperatorSemantic, string>
        {
            {OperatorSemantic.Addition, "+"},
            {OperatorSemantic.Subtraction, "-"},
            {OperatorSemantic.Multiply, "*"},
            {OperatorSemantic.Division, "/"},
            {OperatorSemantic.Modulus, "Mod"},
            {OperatorSemantic.ExclusiveOr, "Xor"},
            {OperatorSemantic.BitwiseAnd, "And"},
            {OperatorSemantic.BitwiseOr, "Or"},
            {OperatorSemantic.LogicalAnd, "And"},
            {OperatorSemantic.LogicalOr, "Or"},
            {OperatorSemantic.Assign, "="},
            {OperatorSemantic.LeftShift, "<<"},
            {OperatorSemantic.RightShift, ">>"},
            {OperatorSemantic.Equality, "="},
            {OperatorSemantic.GreaterThan, ">"},
            {OperatorSemantic.LessThan, "<"},
            {OperatorSemantic.Inequality, "<>"},
            {OperatorSemantic.GreaterThanOrEqual, ">="},
            {OperatorSemantic.LessThanOrEqual, "<="},
            {OperatorSemantic.MemberSelection, "."},
            {OperatorSemantic.RightShiftAssignment, ">>="},
            {OperatorSemantic.MultiplicationAssignment, "*="},
            {OperatorSemantic.PointerToMemberSelection, "."},
            {OperatorSemantic.SubtractionAssignment, "-="},
            {OperatorSemantic.LeftShiftAssignment, "<<="},
            {OperatorSemantic.AdditionAssignment, "+="},
            {OperatorSemantic.Comma, ","},
            {OperatorSemantic.DivisionAssignment, "/="},
            {OperatorSemantic.UnaryNegation, "-"},
            {OperatorSemantic.UnaryPlus, "+"},
            {OperatorSemantic.LogicalNot, "Not"},
            {OperatorSemantic.True, "True"},
            {OperatorSemantic.False, "False"},
            {OperatorSemantic.AddressOf, "AddressOf"},
            {OperatorSemantic.OnesComplement, "Not"},
            {OperatorSemantic.Implicit, "Widening"},
            {OperatorSemantic.Explicit, "Narrowing"},
        }.ToImmutableDictionary();

    /// <summary>
    /// Maps framework type names to Visual Basic keywords, e.g. System.Int32 is shown as Integer
    /// and System.Int16 as Short.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> directTypeAliases =
        new System.Collections.Generic.Dictionary<string, string>
        {
            {"System.SByte", "SByte"},
            {"System.Byte", "Byte"},
            {"System.Int16", "Short"},
            {"System.UInt16", "UShort"},
            {"System.Char", "Char"},
            {"System.Int32", "Integer"},
            {"System.UInt32", "UInteger"},
            {"System.Int64", "Long"},
            {"System.UInt64", "ULong"},
            {"System.Single", "Single"},
            {"System.Double", "Double"},
            {"System.Decimal", "Decimal"},
            {"System.Boolean", "Boolean"},
            {"System.Object", "Object"},
            {"System.String", "String"},
        }.ToImmutableDictionary();

    /// <summary>
    /// Captures the text after an underscore as the property group; for the field _Count the group
    /// is Count.
    /// </summary>
    private static readonly Regex propertyBackingFieldRegex = new( @"_(?<property>\w+)" );

    protected override ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol => operatorsSemanticToSymbol;

    protected override ImmutableDictionary<string, string> DirectTypeAliases => directTypeAliases;

    protected override Regex PropertyBackingFieldRegex => propertyBackingFieldRegex;

    public override void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options )
    {
        this.BuildClassViewName( stringBuilder, constructor.DeclaringType, options );
        stringBuilder.Append( '.' );
        stringBuilder.Append( "New" );
        // ForceParenthesis is OR-ed into the caller's options only for the parameter list; the
        // type part above uses the options unchanged.
        this.BuildClassViewParameterName( stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis );
    }

    protected override string GetAccessorName( AccessorDeclarationInfo accessor )
    {
        // The accessor's name is the Semantic enum member's name as text.
        return accessor.Semantic.ToString();
    }

    public override void BuildClassViewName( StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options )
    {
        base.BuildClassViewName( stringBuilder, declaration, options );

        // Replace rewrites the whole builder, including text a caller put there before this call;
        // e.g. List<T> becomes List(Of T).
        stringBuilder.Replace( "<", "(Of " );
        stringBuilder.Replace( ">", ")" );
    }

    public override void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options )
    {
        base.BuildClassViewName( stringBuilder, method, options );
        // Visual Basic has one by-reference modifier, so out and ref both become ByRef; Int32[]
        // becomes Int32().
        stringBuilder.Replace( "out ", "ByRef " );
        stringBuilder.Replace( "ref ", "ByRef " );
        stringBuilder.Replace( "[]", "()" );
    }

    public override void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options )
    {
        // A semantic missing from the table falls back to the method overload and is named like an
        // ordinary method.
        if ( !this.OperatorsSemanticToSymbol.TryGetValue( @operator.Semantic, out var symbol ) )
        {
            this.BuildClassViewName( stringBuilder, (MethodDeclarationInfo) @operator, options );
            return;
        }

        // FullName is appended directly, so the (Of ...) rewrite of the general overload is not
        // applied to it here.
        stringBuilder.Append( @operator.DeclaringType.FullName );
        stringBuilder.Append( '.' );

        // For conversions the result reads like Foo.Widening Operator CType followed by the
        // parameters, where Foo is the declaring type's FullName.
        if ( ( @operator.Semantic & OperatorSemantic.ConversionFlag ) != 0 )
        {
            stringBuilder.Append( this.OperatorsSemanticToSymbol[@operator.Semantic] );
            stringBuilder.Append( " Operator CType" );
            this.BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options, ClassViewNameBuilderBase.Parenthesis );
        }
        else
        {
            stringBuilder.Append( "Operator " );
            stringBuilder.Append( this.OperatorsSemanticToSymbol[@operator.Semantic] );

            // PrintParametersOfOperator throws NotSupportedException. Parameters are otherwise
            // written by the check below unless IgnoreParameters is set.
            if ( options.HasFlag( ClassViewNameOptions.PrintParametersOfOperator ) )
            {
                throw new NotSupportedException();
            }


            if ( !options.HasFlag( ClassViewNameOptions.IgnoreParameters ) )
            {
                this.BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options, ClassViewNameBuilderBase.Parenthesis );
            }
        }
    }
}
