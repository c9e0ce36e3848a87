/*
 * Adapts the shared language adapter to C# in two directions. In the first, it walks DTE
 * code-model functions, properties, events and variables and turns each into a dotted member name
 * with a parameter list. It passes each name, the DTE element and a code locator to an
 * ICodeElementVisitor, and most paths stop and return false as soon as the visitor does. In the
 * second, the BuildClassViewName overloads render declaration infos as Class View style C# text,
 * using keyword type aliases, brackets for indexers and operator symbols. Static tables are built
 * once, partly in the static constructor: operator symbols to OperatorSemantic values in both
 * directions, and CLR type names to C# keywords in both directions. Explicit interface
 * implementations are resolved by collecting the matching interfaces from the parent type, and one
 * name is produced per interface.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Debugging;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Debugging;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.TypeForwarding;
using PostSharp.VisualStudio.Utils;
using CodeElement = EnvDTE.CodeElement;
using CodeFunction = EnvDTE.CodeFunction;
using CodeProperty = EnvDTE.CodeProperty;
using CodeVariable = EnvDTE.CodeVariable;



namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    /// <summary>
    /// C# implementation of BaseLanguageAdapter, marked with the [Immutable] threading attribute.
    /// Its instance state is the readonly name-translation list plus the parser and code locators
    /// declared near the end of the class.
    /// </summary>
    [Immutable]
    [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This has not been designed and does not justify refactoring." )]
    internal class CSharpLanguageAdapter : BaseLanguageAdapter
    {
        #region Name translations

        #region Field names

        /// <summary>
        /// Format patterns handed to the base adapter through PropertyNameTranslations. {0}
        /// receives a member name; the last entry also takes a second name in {1}, and the "::"
        /// entry has no placeholder at all.
        /// </summary>
        [SuppressMessage( "Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "DTE",
            Justification = "CodeProperty's getter and setter's FullName are DTE object model." )]
        private readonly ImmutableArray<string> nameTranslations = ImmutableArray.Create(
            // Backing field of property, from DTE2 UI.
            "<{0}>k__BackingField",
            // Backing field of property, from DTE2 UI.
            "_{0}",
            // Property or Event (anonymous).
            "{0}",
            // Property accessor.
            "get_{0}",
            // Property accessor.
            "{0}.get",
            // Property accessor.
            "{0}.set",
            // Event accessor.
            "add_{0}",
            // Event accessor.
            "{0}.add",
            // Event accessor.
            "remove_{0}",
            // Event accessor.
            "{0}.remove",
            // Anonymous event backing field.
            "_{0}",
            // Anonymous event backing field.
            "__{0}",
            // Separator "." => "::"
            "::",
            // Explicit interface name.
            "{0}.{1}" );

        #endregion

        /// <summary>
        /// Gives the base class the keyword-to-CLR map built in the static constructor, the inverse
        /// of directTypeAliases; for example, "int" maps back to "System.Int32".
        /// </summary>
        protected override ImmutableDictionary<string, string> ReverseTypeAliases => reverseTypeAliases;

        #endregion

        #region Aspect dependendent language element name translations

        #region Settings

        
        /// <summary>
        /// Reports that C# names differ by case, so "Foo" and "foo" are separate members.
        /// </summary>
        public override bool IsCaseSensitive => true;

        /// <summary>
        /// Bare extension without a leading dot, unlike the dotted suffixes tested in
        /// IsGeneratedFile.
        /// </summary>
        public override string SourceCodeFileExtension => "cs";

        #endregion

        #region Methods

        /// <summary>
        /// Chooses a dotted name from the DTE function kind, then forwards it to the private
        /// VisitCodeFunction overload, which appends parameters and visits the function and each of
        /// its parameters. Constructors become Parent..ctor or Parent..cctor, and destructors
        /// become Parent.Finalize. Operators become Parent.op_Name, explicit interface
        /// implementations get one name per matching interface, and other functions keep their DTE
        /// FullName. The result is false only when the visitor asked to stop; skipped operators
        /// return true so the walk goes on.
        /// </summary>
        protected override bool VisitCodeFunction( CodeFunction2 codeFunction, string parentName,
            ICodeElementVisitor activator )
        {
            StringBuilder methodName;
            bool implicitOrExplicitOperator = false;
            bool isOperator = false;
            switch ( codeFunction.GetFunctionKindSafe() )
            {
                case vsCMFunction.vsCMFunctionConstructor:

                    // The separator dot plus the metadata name gives a double dot. For example,
                    // parentName "N.C" with IsShared true gives "N.C..cctor", and an instance
                    // constructor gives "N.C..ctor".
                    methodName = new StringBuilder( parentName )
                        .Append( codeFunction.IsShared ? "..cctor" : "..ctor" );
                    break;
                case vsCMFunction.vsCMFunctionDestructor:

                    // A C# destructor compiles to a Finalize method, so ~C is named N.C.Finalize
                    // here; the method overload of BuildClassViewName turns Finalize back into ~C.
                    methodName = new StringBuilder( parentName ).Append( ".Finalize" );
                    break;

                case vsCMFunction.vsCMFunctionOperator:

                    isOperator = true;
                    // Each operator name starts as Parent.op_ and is completed below with a
                    // semantic name or with Implicit or Explicit.
                    methodName = new StringBuilder( parentName ).Append( ".op_" );

                    var name = codeFunction.Name;

                    if ( name.StartsWith( "operator" ) )
                    {
                        // Drops the 8-character "operator" keyword and trims, so "operator =="
                        // gives "==", which is then used as a key into the symbol tables.
                        var signature = codeFunction.Name.Substring( 8 ).Trim();
                        string translatedName;
                        // Arity chooses the table because some symbols exist with both meanings.
                        // "operator -" with two parameters looks up Subtraction in the binary
                        // table, while the same symbol with one parameter looks up the unary
                        // table.
                        if ( codeFunction.Parameters.GetSafeCount() == 2 )
                        {
                            // Binary operator.
                            translatedName = GetBinaryOperatorName( signature );
                        }
                        else if ( codeFunction.Parameters.GetSafeCount() == 1 )
                        {
                            // Unary operator.
                            translatedName = GetUnaryOperatorName( signature );
                        }
                        else
                        {
                            // Any other parameter count gives the name Parent.op_??, which is
                            // still visited rather than skipped.
                            translatedName = "??";
                        }

                        // An unknown symbol, already traced as a warning by the lookup, skips this
                        // operator entirely but returns true, so the remaining members are still
                        // visited.
                        if ( translatedName == null )
                        {
                            return true;
                        }
                        else
                        {
                            methodName.Append( translatedName );
                        }
                    }
                    else if ( name.StartsWith( "implicit operator" ) )
                    {
                        // Conversion operators become op_Implicit or op_Explicit. The flag makes
                        // the private overload append ~ReturnType, because one type can declare
                        // conversions with identical parameters that differ only in their target
                        // type.
                        methodName.Append( "Implicit" );
                        implicitOrExplicitOperator = true;
                    }
                    else if ( name.StartsWith( "explicit operator" ) )
                    {
                        methodName.Append( "Explicit" );
                        implicitOrExplicitOperator = true;
                    }

                    // A name matching none of the three prefixes leaves methodName as Parent.op_,
                    // and that name is still visited.
                    break;

                default:
                    // A dot in the DTE short name marks an explicit interface implementation such
                    // as "IDisposable.Dispose".
                    if ( codeFunction.Name.Contains( "." ) )
                    {
                        methodName = new StringBuilder( parentName );
                        methodName.Append( '.' );
                        string interfaceEndString;
                        string memberName;
                        // Separates the interface part of the dotted name from the member part;
                        // only the member part is reused after each interface full name.
                        NameUtils.SplitDottedName( codeFunction.Name, out interfaceEndString, out memberName );
                        // Remembers where "Parent." ends, so each loop iteration can cut back to
                        // that point and write a different interface name.
                        var interfaceNameSuffixIndex = methodName.Length;

                        List<CodeInterface2> interfaces = new List<CodeInterface2>();
                        // Fills the list with the interface implementations found from the
                        // function's parent that match interfaceEndString; the full interface name
                        // therefore comes from the code model, not from the short DTE name.
                        PopulateInterfaceImplementations( codeFunction.Parent, interfaceEndString, interfaces );

                        foreach ( CodeInterface2 @interface in interfaces )
                        {
                            // Example: parentName "N.C", function "IFoo.Bar" and matching
                            // interface "N.IFoo" give "N.C.N.IFoo.Bar", and the private overload
                            // then appends the parameters.
                            methodName.Remove( interfaceNameSuffixIndex, methodName.Length - interfaceNameSuffixIndex );
                            methodName.Append( @interface.FullName );
                            methodName.Append( '.' );
                            methodName.Append( memberName );

                            // Explicit implementations are never treated as operators, so both
                            // flags are false.
                            if ( !this.VisitCodeFunction( methodName, codeFunction, false, false, activator ) )
                                return false;
                        }

                        // The plain name is never visited for an explicit implementation; when no
                        // interface matches, nothing is visited and the walk continues.
                        return true;
                    }
                    else
                    {
                        // Ordinary methods use the DTE full name as it stands, for example
                        // "N.C.Run".
                        methodName = new StringBuilder( codeFunction.FullName );
                    }

                    break;
            }

            return this.VisitCodeFunction( methodName, codeFunction, isOperator, implicitOrExplicitOperator, activator );
        }
        

        /// <summary>
        /// Looks up a symbol such as "==" in the binary table and returns the enum member name, for
        /// example "Equality", which becomes op_Equality. An unknown symbol is traced and yields
        /// null, and the caller treats null as a skip.
        /// </summary>
        [SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Fixed" )]
        private static string GetBinaryOperatorName( string signature )
        {
            OperatorSemantic operatorName;
            if ( !binaryOperatorsSymbolToSemantic.TryGetValue( signature, out operatorName ) )
            {
                TraceUtility.TraceWarning( "Unknown binary operator signature: {0}.", signature );
                return null;
            }
            else
            {
                return operatorName.ToString();
            }
        }

        /// <summary>
        /// Same lookup against the unary table, for example "!" gives LogicalNot and so
        /// op_LogicalNot; an unknown symbol gives a traced warning and null.
        /// </summary>
        [SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Fixed" )]
        private static string GetUnaryOperatorName( string signature )
        {
            OperatorSemantic operatorName;
            if ( !unaryOperatorsSymbolToSemantic.TryGetValue( signature, out operatorName ) )
            {
                TraceUtility.TraceWarning( "Unknown unary operator signature: {0}.", signature );
                return null;
            }
            else
            {
                return operatorName.ToString();
            }
        }

        /// <summary>
        /// Parameter modifier keywords as C# spells them, exposed to the base adapter.
        /// </summary>
        protected override string ParamKeywordOutName => "out";

        protected override string ParamKeywordRefName => "ref";
        

        /// <summary>
        /// Hands the name patterns declared at the top of the class to the base adapter.
        /// </summary>
        protected override IList<string> PropertyNameTranslations => this.nameTranslations;

        #endregion

        #region ClassView naming

        /// <summary>
        /// Appends the parameter types inside the given bracket pair, separated by comma and space,
        /// each rendered by BuildClassViewTypeName with directTypeAliases. Nothing is written when
        /// parameters is null, when IgnoreParameters is set, or when the list is empty and
        /// ForceParenthesis is absent. With ForceParenthesis an empty list gives "()", and two
        /// parameters give "(A, B)".
        /// </summary>
        [SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is complex :)" )]
        private void BuildClassViewParameterName( StringBuilder stringBuilder, string[] parameters,
            ClassViewNameOptions options, char[] parenthesis )
        {
            if ( ( parameters == null || ( parameters.Length == 0 &&
                                           ( options & ClassViewNameOptions.ForceParenthesis ) == 0 ) ||
                   ( options & ClassViewNameOptions.IgnoreParameters ) != 0 ) )
            {
                return;
            }

            // The array holds the opening character at index 0 and the closing one at index 1:
            // either the parenthesis pair or the brackets pair from the static fields.
            stringBuilder.Append( parenthesis[0] );
            for ( var i = 0; i < parameters.Length; i++ )
            {
                if ( i > 0 )
                {
                    stringBuilder.Append( ", " );
                }

                BuildClassViewTypeName( stringBuilder, parameters[i], options, directTypeAliases );
            }

            stringBuilder.Append( parenthesis[1] );
        }

        /// <summary>
        /// Prefixes an explicitly implemented member with its interface type and a dot, unless
        /// IgnoreDeclaringTypeOfMember is set or there is no interface name. For example, member
        /// Dispose with interface System.IDisposable gives System.IDisposable.Dispose.
        /// </summary>
        private void BuildClassViewMemberName( StringBuilder stringBuilder, string memberName, string interfaceName,
            ClassViewNameOptions options )
        {
            if ( ( options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember ) == 0 &&
                 !string.IsNullOrEmpty( interfaceName ) )
            {
                BuildClassViewTypeName( stringBuilder, interfaceName, options, directTypeAliases );

                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( memberName );
        }

        /// <summary>
        /// Renders the owning property or event first, then a dot and the accessor's semantic enum
        /// name in lower case.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, AccessorDeclarationInfo accessor,
            ClassViewNameOptions options )
        {
            base.BuildClassViewName( stringBuilder, (DeclarationInfo) accessor.ParentMember, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( accessor.Semantic.ToString().ToLowerInvariant() );
        }

        /// <summary>
        /// Constructors render as Type.ShortName(parameters); for example, a constructor of N.C
        /// renders as N.C.C(...). ForceParenthesis is added so a parameterless constructor still
        /// shows "()".
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder,
            ConstructorDeclarationInfo constructor, ClassViewNameOptions options )
        {
            var shortDeclaringTypeName = NameUtils.GetShortTypeName( constructor.DeclaringType.FullName );
            BuildClassViewName( stringBuilder, constructor.DeclaringType, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( shortDeclaringTypeName );
            BuildClassViewParameterName( stringBuilder, constructor.GetParameters(),
                options | ClassViewNameOptions.ForceParenthesis, parenthesis );
        }

        /// <summary>
        /// Non-indexer properties get the interface-qualified member name. Their parameter list
        /// appears only when it is non-empty, because ForceParenthesis is not added on this path.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, PropertyDeclarationInfo property,
            ClassViewNameOptions options )
        {
            BuildClassViewName( stringBuilder, property.DeclaringType, options );

            // Any property named Item is rendered as an indexer, ".this[...]" with square
            // brackets, and its parameters can be suppressed with IgnoreParametersOfThisProperty.
            if ( property.MemberName == "Item" )
            {
                // Indexer.

                stringBuilder.Append( ".this" );

                if ( ( options & ClassViewNameOptions.IgnoreParametersOfThisProperty ) == 0 )
                    BuildClassViewParameterName( stringBuilder, property.GetParameters(), options, brackets );

            }
            else
            {
                stringBuilder.Append( '.' );
                this.BuildClassViewMemberName( stringBuilder, property.MemberName, property.InterfaceName, options );
                BuildClassViewParameterName( stringBuilder, property.GetParameters(), options, parenthesis );
            }
        }

        /// <summary>
        /// Events render as DeclaringType.Member, with the interface prefix for explicit
        /// implementations and no parameter list.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, EventDeclarationInfo @event,
            ClassViewNameOptions options )
        {
            BuildClassViewName( stringBuilder, @event.DeclaringType, options );
            stringBuilder.Append( '.' );
            this.BuildClassViewMemberName( stringBuilder, @event.MemberName, @event.InterfaceName, options );
        }

        /// <summary>
        /// Finalize is shown in destructor syntax, so N.C.Finalize renders as N.C.~C(). Every other
        /// method gets its interface-qualified member name, and parentheses are always forced.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method,
            ClassViewNameOptions options )
        {
            BuildClassViewName( stringBuilder, method.DeclaringType, options );

            if ( method.MemberName == "Finalize" )
            {
                stringBuilder.Append( ".~" );
                stringBuilder.Append( NameUtils.GetShortTypeName( method.DeclaringType.FullName ) );
            }
            else
            {
                stringBuilder.Append( '.' );
                var memberName = method.MemberName;

                // AddSpace turns every comma inside the member name into comma plus space.
                if ( ( options & ClassViewNameOptions.AddSpace ) != 0 )
                    memberName = memberName.Replace( ",", ", " );

                this.BuildClassViewMemberName( stringBuilder, memberName, method.InterfaceName, options );

            }

            BuildClassViewParameterName( stringBuilder, method.GetParameters(),
                options | ClassViewNameOptions.ForceParenthesis, parenthesis );
        }

        /// <summary>
        /// Conversion operators render as "N.C.implicit operator ..." and all others as
        /// "N.C.operator +(...)". The declaring type is written from its FullName directly, not
        /// through BuildClassViewTypeName, so no keyword aliasing applies to it.
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator,
            ClassViewNameOptions options )
        {
            stringBuilder.Append( @operator.DeclaringType.FullName );
            stringBuilder.Append( '.' );

            if ( ( @operator.Semantic & OperatorSemantic.ConversionFlag ) != 0 )
            {
                // The semantic must be a key of operatorsSemanticToSymbol or the indexer throws.
                // Implicit and Explicit map to their keywords, giving "implicit operator" or
                // "explicit operator".
                stringBuilder.Append( operatorsSemanticToSymbol[@operator.Semantic] );
                stringBuilder.Append( " operator" );

                if ( ( options & ClassViewNameOptions.PrintParametersOfOperator ) != 0 )
                {
                    // The implicit or explicit operator cast as returned by the DTE2 interface.
                    // "op_Implicit(ByteArrayRef)(Byte[])" or "op_Explicit(ByteArrayRef)(Byte[], Int32, Int32)"
                    // We return "Byte[]" for both because we don't know about the following parameters.
                    var parameters = new[] { @operator.GetParameters()[0], @operator.ConversionTypeName };
                    stringBuilder.Append( ' ' );
                    BuildClassViewParameterName( stringBuilder, parameters, options, parenthesis );
                }
                else if ( ( options & ClassViewNameOptions.IgnoreParameters ) == 0 )
                {
                    // Without PrintParametersOfOperator the target type comes first, as in a C#
                    // declaration: "N.C.explicit operator T (P0)".
                    stringBuilder.Append( ' ' );
                    BuildClassViewTypeName( stringBuilder, @operator.ConversionTypeName, options,
                        directTypeAliases );
                    stringBuilder.Append( ' ' );
                    BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options, parenthesis );
                }
            }
            else
            {
                // Example: an addition operator renders as "N.C.operator +(A, B)", with no space
                // before the parameter list.
                stringBuilder.Append( @"operator " );
                stringBuilder.Append( operatorsSemanticToSymbol[@operator.Semantic] );
                BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options, parenthesis );
            }
        }

        public override void BuildClassViewName( StringBuilder stringBuilder, TypeDeclarationInfo type,
            ClassViewNameOptions options )
        {
            // Types render through the base type-name builder with the CLR-to-keyword aliases.
            BuildClassViewTypeName( stringBuilder, type.FullName, options, directTypeAliases );
        }

        public override void BuildClassViewName( StringBuilder stringBuilder, FieldDeclarationInfo field,
            ClassViewNameOptions options )
        {
            BuildClassViewName( stringBuilder, field.DeclaringType, options );
            stringBuilder.Append( '.' );

            // Compiler-generated auto-property backing fields such as "<Name>k__BackingField" are
            // shown as the property name, so this field renders as N.C.Name; all other fields keep
            // their member name.
            var propertyKindMatch = propertyBackingFieldRegex.Match( field.MemberName );
            if ( propertyKindMatch.Success )
            {
                stringBuilder.Append( propertyKindMatch.Groups["property"] );
            }
            else
            {
                stringBuilder.Append( field.MemberName );
            }
        }

        /// <summary>
        /// A field whose name matches the backing-field pattern is reported as a Property, so it
        /// displays as the property it backs; every other declaration defers to the base adapter.
        /// </summary>
        public override DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
        {
            if ( declaration.Kind == DeclarationKind.Field &&
                 propertyBackingFieldRegex.IsMatch( ( (FieldDeclarationInfo)declaration ).MemberName ) )
            {
                return DeclarationKind.Property;
            }

            return base.GetDisplayDeclarationKind( declaration );
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Final step shared by every function path. It normalizes separators, appends the
        /// parameter list with the base AppendParameters, and for conversions appends the return
        /// type. It then visits the function and each of its parameters, returning false as soon as
        /// the visitor does.
        /// </summary>
        private bool VisitCodeFunction( StringBuilder methodName, CodeFunction2 codeFunction, bool isOperator,
            bool addOperatorSignature, ICodeElementVisitor activator )
        {
            // We need this because DTE parameters are not separated by space after a comma.
            methodName.Replace( ", ", "," );

            this.AppendParameters( methodName, codeFunction );

            if ( addOperatorSignature )
            {
                // Conversion names end in ~ plus the DTE return type full name, for example
                // N.C.op_Implicit(...)~N.D.
                methodName.Append( "~" ).Append( codeFunction.GetTypeSafe().AsFullName );
            }

            string methodNameAsString = methodName.ToString();

            // We do a last-effort empty parenthesis removal for removing property getter hazards.
            if ( methodNameAsString.EndsWith( "()" ) )
            {
                // A parameterless function loses its empty parentheses, so "N.C.Run()" is visited
                // as "N.C.Run"; the trim applies to any name ending in "()".
                methodNameAsString = methodNameAsString.Substring( 0, methodNameAsString.Length - 2 );
            }

            // Operators use the operator locator and everything else the method locator; the null
            // semantic marks a plain member rather than an accessor.
            if ( !activator.VisitCodeElement( methodNameAsString, (CodeElement) codeFunction, null,
                isOperator ? this.operatorCodeLocator : this.methodCodeLocator ) )
            {
                return false;
            }

            // Parameters are visited after their function under the name Function@parameterName,
            // and the walk stops at the first false.
            foreach ( CodeParameter2 parameter in codeFunction.Parameters.GetSafeEnumerable<CodeParameter2>() )
            {
                var parameterNameAsString = methodNameAsString + "@" + parameter.Name;

                if ( !activator.VisitCodeElement( parameterNameAsString, (CodeElement) parameter, null,
                    DefaultCodeLocator ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Visits the property itself, unless it explicitly implements an interface, then its
        /// getter and setter through VisitPropertyAccessor. Last comes a hidden entry that links
        /// Parent.&lt;Name&gt;k__BackingField to the property name. Any visitor false stops the
        /// walk and returns false.
        /// </summary>
        protected override bool VisitCodeProperty( CodeProperty codeProperty, string parentName,
            ICodeElementVisitor activator )
        {
            StringBuilder propertyName = new StringBuilder( parentName );
            bool isImplementingAnInterface = false;

            propertyName.Append( "." );
            // When the base TranslatePropertyName writes nothing and returns false, the plain name
            // is appended. For a dotted explicit-implementation name nothing is appended and the
            // property element itself is not visited.
            if ( !TranslatePropertyName( propertyName, null, codeProperty.Name ) )
            {
                if ( codeProperty.Name.Contains( "." ) )
                {
                    // The property is implementing an interface.
                    isImplementingAnInterface = true;
                }
                else
                {
                    propertyName.Append( codeProperty.Name );
                }
            }

            if ( !isImplementingAnInterface )
            {
                AppendParameters( propertyName, codeProperty );

                if ( !activator.VisitCodeElement( propertyName.ToString(), (CodeElement) codeProperty, null,
                    this.propertyCodeLocator ) )
                {
                    return false;
                }
            }

            // The getter uses prefix "get_", no extra parameter type and semantic "Getter".
            if ( !VisitPropertyAccessor( codeProperty, codeProperty.Getter, parentName, propertyName.ToString(), "get_",
                null, "Getter", activator ) )
            {
                return false;
            }

            string propertyTypeName;
            try
            {
                // The setter's name includes the property type as its value parameter, so that
                // type is needed first. When DTE cannot supply it, the setter is skipped with a
                // warning instead of ending the walk.
                propertyTypeName = codeProperty.GetTypeSafe().AsFullName;
            }
            catch ( InvalidOperationException ex )
            {
                TraceUtility.TraceWarning( "Cannot get type of property {0}: {1}", codeProperty.FullName, ex.Message );
                propertyTypeName = null;
            }

            if ( propertyTypeName != null &&
                !VisitPropertyAccessor( codeProperty, codeProperty.Setter, parentName, propertyName.ToString(), "set_",
                    propertyTypeName,
                    "Setter", activator ) )
            {
                return false;
            }

            // This hidden entry is added for every property, including explicit-implementation
            // ones, whose name then contains the dotted interface part inside the angle brackets.
            if (
                !activator.VisitHiddenCodeElement(
                    string.Format( "{0}.<{1}>k__BackingField", parentName, codeProperty.Name ), propertyName.ToString(),
                    (CodeElement) codeProperty, this.propertyCodeLocator, null, "Backing field" ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Visits one accessor named Parent.get_Name(...) or Parent.set_Name(..., T), or one name
        /// per matching interface for explicit implementations, then adds a hidden backing-field
        /// entry that points at the accessor name. A null accessor, such as the setter of a
        /// read-only property, counts as success.
        /// </summary>
        private bool VisitPropertyAccessor( CodeProperty codeProperty, CodeFunction codePropertyFunction,
            string parentName, string propertyName, string accessorPrefix, string additionalParameterType,
            string semantic, ICodeElementVisitor activator )
        {
            if ( codePropertyFunction == null )
            {
                // The setter can be null if the property is read-only. 
                return true;
            }

            StringBuilder outerMethodName = new StringBuilder( parentName );
            outerMethodName.Append( "." );

            // We need to translate .get_ to .get  etc.
            if ( !this.TranslatePropertyName( outerMethodName, accessorPrefix, codeProperty.Name ) )
            {
                if ( codeProperty.Name.Contains( "." ) )
                {
                    // The property is implementing an interface.

                    List<CodeInterface2> interfaces = new List<CodeInterface2>();

                    string interfaceEndString;
                    string propertyEndName;
                    NameUtils.SplitDottedName( codeProperty.Name, out interfaceEndString, out propertyEndName );

                    CodeClass parent;
                    try
                    {
                        // Reading Parent from the DTE model can throw; any exception becomes null,
                        // and that case is traced below and leaves the accessor unvisited.
                        parent = codeProperty.Parent;
                    }
                    catch
                    {
                        parent = null;
                    }

                    if ( parent != null )
                    {
                        PopulateInterfaceImplementations( parent, interfaceEndString, interfaces );

                        // Each iteration cuts back to "Parent." before writing
                        // Interface.get_Member, so with interface N.IFoo the name becomes
                        // "N.C.N.IFoo.get_Bar" plus its parameters.
                        var interfaceNameSuffixIndex = outerMethodName.Length;

                        foreach ( var @interface in interfaces )
                        {
                            outerMethodName.Remove( interfaceNameSuffixIndex,
                                outerMethodName.Length - interfaceNameSuffixIndex );

                            outerMethodName.Append( @interface.FullName );
                            outerMethodName.Append( '.' );
                            outerMethodName.Append( accessorPrefix );
                            outerMethodName.Append( propertyEndName );

                            AppendParameters( outerMethodName, codePropertyFunction as CodeFunction2,
                                additionalParameterType );

                            if ( !activator.VisitCodeElement( outerMethodName.ToString(), (CodeElement) codePropertyFunction,
                                semantic,
                                this.accessorCodeLocator ) )
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        TraceUtility.TraceWarning( "Cannot get the parent of property '{0}'.", propertyName );
                    }

                    // Explicit-implementation accessors return here, so they never get the hidden
                    // backing-field entry; the result is true even when no interface matched or
                    // the parent was unavailable.
                    return true;
                }

                // Example: parentName "N.C", prefix "set_" and property "Name" give
                // "N.C.set_Name", and the property type is appended as the last parameter below.
                outerMethodName.Append( accessorPrefix );
                outerMethodName.Append( codeProperty.Name );
            }

            AppendParameters( outerMethodName, codePropertyFunction as CodeFunction2, additionalParameterType );

            if ( !activator.VisitCodeElement( outerMethodName.ToString(), (CodeElement) codePropertyFunction, semantic,
                this.accessorCodeLocator ) )
            {
                return false;
            }

            // Links the compiler backing-field name to the accessor name, with a description such
            // as "Backing field getter" built from the lower-cased semantic.
            if ( !activator.VisitHiddenCodeElement(
                string.Format( "{0}.<{1}>k__BackingField", parentName, codeProperty.Name ),
                outerMethodName.ToString(), (CodeElement) codePropertyFunction, this.accessorCodeLocator, semantic,
                "Backing field " + semantic.ToLowerInvariant() ) )
            {
                return false;
            }

            return true;
        }

        #endregion
        
        /// <summary>
        /// Shared locator exposed to the base adapter; the per-kind locators are used internally
        /// for the elements visited here.
        /// </summary>
        public override ICodeLocator CodeLocator => codeLocator;

        public override void AddAttribute( FileCodeModel fileCodeModel, AttributeDescription attribute )
        {
            // Attribute insertion is delegated entirely to DteAttributeAdder.
            DteAttributeAdder.AddAttribute( fileCodeModel, attribute );
        }

        /// <summary>
        /// Visits each event once for the type itself, through the leading null entry, and again
        /// for each interface implementation found with an empty name filter. Each pass visits the
        /// event and its add_ and remove_ accessors, which take the event type as their single
        /// parameter. When DTE exposes no accessor element, a hidden entry for the accessor name
        /// points at the event instead.
        /// </summary>
        protected override bool VisitCodeEvent( CodeEvent codeEvent, string typeName, ICodeElementVisitor activator )
        {
            List<CodeInterface2> interfaces = new List<CodeInterface2>();
            interfaces.Add( null );
            PopulateInterfaceImplementations( codeEvent.Parent, "", interfaces );

            foreach ( CodeInterface2 @interface in interfaces )
            {
                // Example: typeName "N.C", interface "N.IFoo", event "Changed" and type
                // "System.EventHandler" give "N.C.N.IFoo.Changed" and
                // "N.C.N.IFoo.add_Changed(System.EventHandler)".
                string interfacePart = @interface == null ? "" : "." + @interface.FullName;
                string eventName = string.Format( "{0}{1}.{2}", typeName, interfacePart, codeEvent.Name );
                string adderName = string.Format( "{0}{1}.add_{2}({3})", typeName, interfacePart, codeEvent.Name,
                    codeEvent.GetTypeSafe().AsFullName );
                string removerName = string.Format( "{0}{1}.remove_{2}({3})", typeName, interfacePart, codeEvent.Name,
                    codeEvent.GetTypeSafe().AsFullName );

                activator.VisitCodeElement( eventName, (CodeElement) codeEvent, null, DefaultCodeLocator );

                // An adder element from DTE is visited with the accessor locator; otherwise the
                // adder name is registered as hidden under the event with the default locator.
                if ( codeEvent.Adder != null )
                {
                    if ( !activator.VisitCodeElement( adderName, (CodeElement) codeEvent.Adder, "AddOn",
                        this.accessorCodeLocator ) )
                    {
                        return false;
                    }
                }
                else if ( !activator.VisitHiddenCodeElement( adderName, eventName, (CodeElement) codeEvent,
                    DefaultCodeLocator, "AddOn", "Add semantic" ) )
                {
                    return false;
                }

                if ( codeEvent.Remover != null )
                {
                    if ( !activator.VisitCodeElement( removerName, (CodeElement) codeEvent.Remover, "RemoveOn",
                        this.accessorCodeLocator ) )
                    {
                        return false;
                    }
                }
                else if ( !activator.VisitHiddenCodeElement( removerName, eventName, (CodeElement) codeEvent,
                    DefaultCodeLocator, "RemoveOn", "Remove semantic" ) )
                {
                    return false;
                }
            }

            return true;
        }

        protected override bool VisitCodeVariable( CodeVariable codeVariable, string typeName,
            ICodeElementVisitor activator )
        {
            // Variables are named Type.Name, for example "N.C.count", and visited with the default
            // locator.
            string variableName = typeName + "." + codeVariable.Name;

            if ( !activator.VisitCodeElement( variableName, (CodeElement) codeVariable, null, DefaultCodeLocator ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// First renders the interface name with RemoveSpace and reverseTypeAliases, so C# keywords
        /// are written as CLR type names before the recursive search compares it with interfaces of
        /// the parent.
        /// </summary>
        protected void PopulateInterfaceImplementations( object parent, string interfaceEndString,
            List<CodeInterface2> interfaceList )
        {
            StringBuilder interfaceName = new StringBuilder( 128 );
            BuildClassViewTypeName( interfaceName, interfaceEndString, ClassViewNameOptions.RemoveSpace,
                reverseTypeAliases );
            PopulateInterfaceImplementationsRecursive( parent, interfaceName.ToString(), interfaceList );
        }

        /// <summary>
        /// Case-insensitive suffix test: "Form1.Designer.cs" and "MainWindow.g.i.cs" match, while
        /// "Program.cs" does not.
        /// </summary>
        public override bool IsGeneratedFile( string filePath )
        {
            return filePath.EndsWith( ".g.cs", StringComparison.OrdinalIgnoreCase ) ||
                   filePath.EndsWith( ".g.i.cs", StringComparison.OrdinalIgnoreCase ) ||
                   filePath.EndsWith( ".designer.cs", StringComparison.OrdinalIgnoreCase );
        }


        /// <summary>
        /// Locator returned by the CodeLocator property; it is marked [Reference], unlike the
        /// [Child] locators below.
        /// </summary>
        [Reference]
        private readonly CodeLocator codeLocator;

        [Reference]
        readonly TypeForwardingService typeForwardingService;
        [Child]
        private BaseCodeParser parser;
        /// <summary>
        /// Locator for ordinary functions; propertyCodeLocator serves properties and their
        /// backing-field entries, operatorCodeLocator serves operators, and accessorCodeLocator
        /// serves property and event accessors.
        /// </summary>
        [Child]
        private MethodCodeLocator methodCodeLocator;
        [Child]
        private PropertyCodeLocator propertyCodeLocator;
        [Child]
        private OperatorCodeLocator operatorCodeLocator;
        [Child]
        private AccessorCodeLocator accessorCodeLocator;


        /// <summary>
        /// Captures the property name in group "property" from names such as
        /// "&lt;Name&gt;k__BackingField"; the pattern is unanchored, so it also matches inside a
        /// longer name.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex("<(?<property>\\w+)>k__BackingField");

        /// <summary>
        /// Symbol-to-semantic map for semantics without UnaryFlag, filled by the static constructor
        /// from operatorsSemanticToSymbol.
        /// </summary>
        private static readonly ImmutableDictionary<string, OperatorSemantic> binaryOperatorsSymbolToSemantic;

        /// <summary>
        /// Symbol-to-semantic map for semantics that carry UnaryFlag, filled in the same loop.
        /// </summary>
        private static readonly ImmutableDictionary<string, OperatorSemantic> unaryOperatorsSymbolToSemantic;

        /// <summary>
        /// Single source for operator symbols; both reverse tables are derived from it. A symbol
        /// may appear at most once on each side of UnaryFlag, otherwise Dictionary.Add throws
        /// during type initialization; for example, the two "-" entries must fall on different
        /// sides.
        /// </summary>
        private static readonly ImmutableDictionary<OperatorSemantic, string> operatorsSemanticToSymbol =
            new Dictionary<OperatorSemantic, string>()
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
            { OperatorSemantic.Explicit, "explicit" },
        }.ToImmutableDictionary();

        /// <summary>
        /// CLR type name to C# keyword, used when rendering names for display; the static
        /// constructor inverts it into reverseTypeAliases.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> directTypeAliases =
            new Dictionary<string, string>()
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
            { "System.String", "string" },
        }.ToImmutableDictionary();

        /// <summary>
        /// Keyword to CLR type name, built in the static constructor because it depends on
        /// directTypeAliases.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> reverseTypeAliases;
        private static readonly char[] parenthesis = new[] { '(', ')' };
        private static readonly char[] brackets = new[] { '[', ']' };

        /// <summary>
        /// Static field initializers run in textual order before this body, so
        /// operatorsSemanticToSymbol and directTypeAliases are already filled when the reverse
        /// tables are built here.
        /// </summary>
        static CSharpLanguageAdapter()
        {
            Dictionary<string, OperatorSemantic> binaryOperators =
                new Dictionary<string, OperatorSemantic>( operatorsSemanticToSymbol.Count );
            Dictionary<string, OperatorSemantic> unaryOperators =
                new Dictionary<string, OperatorSemantic>( operatorsSemanticToSymbol.Count );

            // Each semantic goes to exactly one table: Subtraction "-" lands in the binary map,
            // and a semantic carrying UnaryFlag lands in the unary map.
            foreach ( KeyValuePair<OperatorSemantic, string> pair in operatorsSemanticToSymbol )
            {
                if ( ( pair.Key & OperatorSemantic.UnaryFlag ) != 0 )
                {
                    unaryOperators.Add( pair.Value, pair.Key );
                }
                else
                {
                    binaryOperators.Add( pair.Value, pair.Key );
                }
            }

            unaryOperatorsSymbolToSemantic = unaryOperators.ToImmutableDictionary();
            binaryOperatorsSymbolToSemantic = binaryOperators.ToImmutableDictionary();

            Dictionary<string, string> reverseAliases = new Dictionary<string, string>( directTypeAliases.Count );

            foreach ( KeyValuePair<string, string> pair in directTypeAliases )
            {
                // Keywords in the alias table are distinct, so the inverted Add does not collide.
                reverseAliases.Add( pair.Value, pair.Key );
            }

            reverseTypeAliases = reverseAliases.ToImmutableDictionary();
        }

        // ReSharper disable once UnusedMember.Local
        private enum NodeKind
        {
            /// <summary>
            /// Members take implicit values starting at 0 in the order listed, so Accessor is 0 and
            /// NONE is last; inserting a member shifts every later value.
            /// </summary>
            Accessor,
            AliasName,
            AnonymousBlock,
            AnonymousTypeCreation,
            AnonymousTypeInitializer,
            ArgumentList,
            ArrayCreation,
            ArrayInitializer,
            ArrayType,
            Arrow,
            Attribute,
            AttributeArgument,
            AttributeDeclaration,
            BinaryOperator,
            Block,
            Break,
            Call,
            Case,
            CaseLabel,
            Catch,
            Checked,
            ClassDeclaration,
            CollectionCreation,
            CollectionInitializer,
            ComplexElementInitializer,
            Const,
            Constraint,
            ConstValue,
            Continue,
            Constructor,
            Contravariant,
            Covariant,
            DeclarationStatement,
            DelegateDeclaration,
            Dereference,
            Do,
            Dot,
            Destructor,
            EmptyList,
            EmptyStatement,
            EnumDeclaration,
            EnumMember,
            ExpressionStatement,
            Field,
            FixedStatement,
            For,
            Foreach,
            From,
            GenericName,
            Goto,
            GroupBy,
            If,
            ImplicitlyTypedArrayCreation,
            Index,
            Indexer,
            InterfaceDeclaration,
            Join,
            JoinInto,
            Label,
            Let,
            List,
            Lock,
            Member,
            Method,
            Name,
            NamedAssignment,
            NamedArgumentSpecification,
            NamedType,
            NamespaceDeclaration,
            NestedType,
            NullableType,
            ObjectCreation,
            ObjectInitializer,
            Operator,
            OpenName,
            OpenType,
            OperatorMethod,
            OrderBy,
            OrderingAscending,
            OrderingDescending,
            Parameter,
            ParenthesizedLambda,
            IncompleteMember,
            PointerType,
            PredefinedType,
            Property,
            Query,
            QueryContinuation,
            Return,
            Select,
            SimpleLambda,
            StackAlloc,
            StructDeclaration,
            Switch,
            Throw,
            TransparentIdentifier,
            Try,
            TypeWithAttribute,
            UnaryOperator,
            Unsafe,
            UsingStatement,
            UsingDirective,
            VariableDeclaration,
            Where,
            While,
            Yield,
            NONE,
        }

        // ReSharper disable once UnusedMember.Local
        [SuppressMessage( "Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "Flags." )]
        [Flags]
        private enum NodeFlags
        {
            /// <summary>
            /// Values repeat across groups: NF_CHECK_FOR_UNARY_MINUS, NF_CONSTRAINT_NEWABLE,
            /// NF_MEMBERREF_EMPTYARGS, NF_MOD_ABSTRACT and NF_UNCHECKED all equal 0x1, so a raw
            /// value cannot be mapped back to a single name.
            /// </summary>
            NF_CALL_HADERROR = 0x10000,
            NF_CHECK_FOR_UNARY_MINUS = 0x00000001,
            NF_CONST_DECL = 0x00000010,
            NF_CONSTRAINT_NEWABLE = 0x00000001,
            NF_CONSTRAINT_REFTYPE = 0x00000002,
            NF_CONSTRAINT_VALTYPE = 0x00000004,
            NF_FABRICATED = 0x400000,
            NF_FIXED_DECL = 0x00000040,
            NF_GLOBAL_QUALIFIER = 0x00000004,
            NF_GOTO_CASE = 0x00000002,
            NF_MEMBERREF_EMPTYARGS = 0x00000001,
            NF_MOD_ABSTRACT = 0x00000001,
            /// <summary>
            /// Combines the four access bits: private 0x08, protected 0x10, internal 0x20 and
            /// public 0x40 sum to 0x78.
            /// </summary>
            NF_MOD_ACCESSMODIFIERS = 0x00000078,
            NF_MOD_EXTERN = 0x00000400,
            NF_MOD_INTERNAL = 0x00000020,
            NF_MOD_LAST = 0x00020000,
            NF_MOD_LAST_KWD = 0x00002000,
            /// <summary>
            /// Covers the low 17 bits, 0x00001 through 0x10000, and so includes every NF_MOD_ value
            /// below 0x20000.
            /// </summary>
            NF_MOD_MASK = 0x0001FFFF,
            NF_MOD_NEW = 0x00000002,
            NF_MOD_OVERRIDE = 0x00000004,
            NF_MOD_PARTIAL = 0x00004000,
            NF_MOD_PRIVATE = 0x00000008,
            NF_MOD_PROTECTED = 0x00000010,
            NF_MOD_PUBLIC = 0x00000040,
            NF_MOD_READONLY = 0x00000800,
            NF_MOD_SEALED = 0x00000080,
            NF_MOD_STATIC = 0x00000100,
            NF_MOD_UNSAFE = 0x00002000,
            NF_MOD_VAR = 0x00020000,
            NF_MOD_VIRTUAL = 0x00000200,
            NF_MOD_VOLATILE = 0x00001000,
            NF_NAME_LITERAL = 0x00000002,
            NF_NAME_MISSING = 0x00000001,
            NF_PARMMOD_OUT = 0x00008000,
            NF_PARMMOD_REF = 0x00004000,
            NF_PARMMOD_THIS = 0x00002000,
            NF_STMT_HADERROR = 0x100,
            NF_TRY_CATCH = 0x00000004,
            NF_TRY_FINALLY = 0x00000008,
            NF_UNCHECKED = 0x00000001,
            NF_USING_DECL = 0x00000080,
            NF_VARDECL_ARRAY = 0x00000002,
            NF_VARDECL_EXPR = 0x00000001,
            NF_VARDECL_VAR = 0x00000004,
            /// <summary>
            /// The NFEX_ members form a separate set whose values restart at 0x1 and overlap the
            /// NF_ values.
            /// </summary>
            NFEX_CTOR_BASE = 0x00000001,
            NFEX_CTOR_THIS = 0x00000002,
            NFEX_EVENT = 0x00000040,
            NFEX_METHOD_NOBODY = 0x00000004,
            NFEX_METHOD_PARAMS = 0x00000020,
            NFEX_METHOD_VARARGS = 0x00000010,
            NFEX_PARSED_FOR_ERRORS = 0x00000008
        }
    }
}
