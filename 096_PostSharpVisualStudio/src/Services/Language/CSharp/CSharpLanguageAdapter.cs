/*
 * Connects the Visual Studio code model (EnvDTE) for C# to the language-neutral adapter base,
 * translating in both directions. The visit methods turn C# code elements into IL-style member
 * names such as "Ns.Type..ctor", "Ns.Type.op_Addition" or "Ns.Type.get_Name". Each name goes to an
 * ICodeElementVisitor together with the code locator for that element kind, and a false from the
 * visitor stops the walk. Explicit interface implementations expand into one name per matching
 * interface. The BuildClassViewName overloads go the other way, writing C# spellings such as
 * keyword aliases, "this[...]", "~Type" and "operator +" into a caller's StringBuilder, using
 * operator and alias tables built once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.TypeForwarding;
using PostSharp.VisualStudio.Utils;
using System.Linq;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    /// <summary>
    /// [Immutable] places instances under the PostSharp immutable threading model; all static
    /// tables below are ImmutableDictionary instances, so they can be read from any thread once
    /// type initialization has finished.
    /// </summary>
    [Immutable]
    internal class CSharpLanguageAdapter : BaseLanguageAdapter
    {
        /// <summary>
        /// Regular expression that detects the name of the property backing field.
        /// </summary>
        static readonly Regex propertyBackingFieldRegex = new Regex("<(?<property>\\w+)>k__BackingField");

        /// <summary>
        /// Filled only by the static constructor from operatorsSemanticToSymbol; keyed by the C#
        /// operator token, for example "==" maps to Equality.
        /// </summary>
        static readonly ImmutableDictionary<string, OperatorSemantic> binaryOperatorsSymbolToSemantic;
        static readonly ImmutableDictionary<string, OperatorSemantic> unaryOperatorsSymbolToSemantic;

        /// <summary>
        /// Maps each operator semantic to its C# token, used directly when rendering class-view
        /// names and inverted for parsing operator declarations. Some tokens appear twice ("+",
        /// "-", "&amp;", "*"), once for a binary and once for a unary semantic, which is why the
        /// inversion is split into two dictionaries.
        /// </summary>
        static readonly ImmutableDictionary<OperatorSemantic, string> operatorsSemanticToSymbol = new Dictionary<OperatorSemantic, string>
                                                                                                   {
            { OperatorSemantic.AdditionAssignment, "+=" },
            { OperatorSemantic.SubtractionAssignment, "-=" },
            { OperatorSemantic.MultiplicationAssignment, "*=" },
            { OperatorSemantic.DivisionAssignment, "/=" },
            { OperatorSemantic.RemainderAssignment, "%=" },
            { OperatorSemantic.ExclusiveOrAssignment, "^=" },
            { OperatorSemantic.BitwiseAndAssignment, "&=" },
            { OperatorSemantic.BitwiseOrAssignment, "|=" },
            { OperatorSemantic.ShiftLeftAssignment, "<<=" },
            { OperatorSemantic.ShiftRightAssignment, ">>=" },
            { OperatorSemantic.Implicit, "implicit" },
            { OperatorSemantic.Explicit, "explicit" },
            { OperatorSemantic.Addition, "+" },
            { OperatorSemantic.Subtraction, "-" },
            { OperatorSemantic.Multiplication, "*" },
            { OperatorSemantic.Division, "/" },
            { OperatorSemantic.Remainder, "%" },
            { OperatorSemantic.ExclusiveOr, "^" },

            { OperatorSemantic.BitwiseAnd, "&" },
            { OperatorSemantic.BitwiseOr, "|" },
            { OperatorSemantic.And, "&&" },
            { OperatorSemantic.Or, "||" },
            { OperatorSemantic.Assignment, "=" },
            { OperatorSemantic.ShiftRight, ">>" },
            { OperatorSemantic.Equality, "==" },
            { OperatorSemantic.GreaterThan, ">" },
            { OperatorSemantic.LessThan, "<" },
            { OperatorSemantic.NotEqual, "!=" },
            { OperatorSemantic.GreaterThanOrEqual, ">=" },
            { OperatorSemantic.LessThanOrEqual, "<=" },
            { OperatorSemantic.Comma, "," },
            { OperatorSemantic.ShiftLeft, "<<" },
            { OperatorSemantic.MemberSelection, "." },
            { OperatorSemantic.PointerMemberSelection, "->" },
            { OperatorSemantic.Decrement, "--" },
            { OperatorSemantic.Increment, "++" },
            { OperatorSemantic.UnaryNegation, "-" },
            { OperatorSemantic.UnaryPlus, "+" },
            { OperatorSemantic.LogicalNegation, "!" },
            { OperatorSemantic.True, "true" },
            { OperatorSemantic.False, "false" },
            { OperatorSemantic.AddressOf, "&" },
            { OperatorSemantic.OnesComplement, "~" },
            { OperatorSemantic.PointerDereference, "*" },
                                                                                                   }.ToImmutableDictionary();

        /// <summary>
        /// Runs after every static field initializer in the class, including directTypeAliases
        /// declared further down, so both source tables are already populated when this body reads
        /// them.
        /// </summary>
        static CSharpLanguageAdapter()
        {
            // ReSharper disable RedundantCaseLabel
            Dictionary<string, OperatorSemantic> binaryOperators = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);
            // Both inverse dictionaries are presized to the full table size; each receives only
            // part of the entries, so this is an upper bound.
            Dictionary<string, OperatorSemantic> unaryOperators = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);

 
            // A pair is routed by the Unary flag bit of its semantic. A duplicate token within the
            // same group would make Add throw ArgumentException and fail type initialization, so a
            // new table entry must not reuse a token already used by another semantic of the same
            // arity.
            foreach (KeyValuePair<OperatorSemantic, string> pair in operatorsSemanticToSymbol)
            {
                if ((pair.Key & OperatorSemantic.Unary) != 0)
                    unaryOperators.Add(pair.Value, pair.Key);
                else
                    binaryOperators.Add(pair.Value, pair.Key);



            }

            // Frozen copies replace the temporary dictionaries so that the static fields can never
            // be modified after initialization.
            unaryOperatorsSymbolToSemantic = unaryOperators.ToImmutableDictionary();
            binaryOperatorsSymbolToSemantic = binaryOperators.ToImmutableDictionary();

            // Builds the keyword-to-CLR-name direction, for example "int" to "System.Int32", used
            // when names typed in C# source must be matched against IL names.
            var reverseTypeAliases1 = new Dictionary<string, string>(directTypeAliases.Count);

            foreach (var kvp in directTypeAliases)
            {
                // Add throws on a repeated key, so every alias value in directTypeAliases must be
                // distinct.
                reverseTypeAliases1.Add(kvp.Value, kvp.Key);
            }

            reverseTypeAliases = reverseTypeAliases1.ToImmutableDictionary();
        }

        private readonly ImmutableArray<string> nameTranslations;

        /// <summary>
        /// The [Child] fields are objects this adapter owns in the PostSharp aggregation model;
        /// each locator is chosen per element kind by the visit methods (methods, properties,
        /// operators, accessors).
        /// </summary>
        [Child]private BaseCodeParser parser;
        [Child]private MethodCodeLocator methodCodeLocator;
        [Child]private PropertyCodeLocator propertyCodeLocator;
        [Child]private OperatorCodeLocator operatorCodeLocator;
        [Child]private AccessorCodeLocator accessorCodeLocator;
        /// <summary>
        /// [Reference] fields point to shared services that this adapter uses but does not own.
        /// </summary>
        [Reference]readonly CodeLocator codeLocator;
        [Reference]readonly TypeForwardingService typeForwardingService;

        /// <summary>
        /// Exposes the keyword-to-CLR alias table to the base class.
        /// </summary>
        protected override ImmutableDictionary<string, string> ReverseTypeAliases
        {
            get { return reverseTypeAliases; }
        }

        /// <summary>
        /// C# identifiers differ by case, so name comparisons must not fold case.
        /// </summary>
        public override bool IsCaseSensitive
        {
            get { return true; }
        }

        /// <summary>
        /// Extension without a leading dot.
        /// </summary>
        public override string SourceCodeFileExtension
        {
            get { return "cs"; }
        }

        #region Visit methods

        /// <summary>
        /// Builds the IL-style name of a function from its kind and hands it to the private
        /// overload, which appends parameters and calls the visitor. Returns false only when the
        /// visitor asked to stop; an unknown operator is skipped with a true result so the walk
        /// continues.
        /// </summary>
        protected override bool VisitCodeFunction(CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator)
        {
            var methodName = default(StringBuilder);
            var addOperatorSignature = false;
            var isOperator = false;
            // The "Safe" helper is used to read the function kind; any kind not handled below
            // falls to the default branch as an ordinary or explicitly implemented method.
            var vsCMFunction1 = CodeElementExtensions.GetFunctionKindSafe(codeFunction);

            switch (vsCMFunction1)
            {
                // The extra dot produces IL constructor names: parent "Ns.Point" gives
                // "Ns.Point..ctor", or "Ns.Point..cctor" when the constructor is static.
                case vsCMFunction.vsCMFunctionConstructor:
                    methodName = new StringBuilder(parentName);

                    if (codeFunction.IsShared)
                    {
                        // If the method is static, then it's a static constructor
                        methodName.Append("..cctor");
                    }
                    else
                    {
                        methodName.Append("..ctor");
                    }
                    break;

                // A C# destructor "~Point" is named after the method it compiles to, giving
                // "Ns.Point.Finalize".
                case vsCMFunction.vsCMFunctionDestructor:
                    methodName = new StringBuilder(parentName);
                    methodName.Append(".Finalize");

                    break;

                // Operator names become "op_" plus the semantic name. Example: Name "operator =="
                // with two parameters yields signature "==", found in the binary table as
                // Equality, so the name is "Ns.Point.op_Equality".
                case vsCMFunction.vsCMFunctionOperator:
                    isOperator = true;
                    methodName = new StringBuilder(parentName);
                    methodName.Append(".op_");
                    string methodNameSuffix = codeFunction.Name;
                    // Conversion operators are named "implicit operator ..." or "explicit operator
                    // ...", so they do not start with "operator" and fall to the later branches.
                    if (methodNameSuffix.StartsWith("operator"))
                    {
                        // normal operator
                        string signature = codeFunction.Name.Substring("operator".Length).Trim();
                        string operatorName;
                        // Arity decides which table is searched, because tokens such as "-" exist
                        // in both: "operator -" with one parameter is UnaryNegation, with two it
                        // is Subtraction.
                        if (CodeElementExtensions.GetSafeCount(codeFunction.Parameters) == 2)
                        {
                            operatorName = GetBinaryOperatorName(signature);
                        }
                        else if (CodeElementExtensions.GetSafeCount(codeFunction.Parameters) == 1)
                        {
                            operatorName = GetUnaryOperatorName(signature);
                        }
                        else
                        {
                            // Neither one nor two parameters: the name becomes "op_??", which is
                            // not null, so such a function is still visited under that name.
                            operatorName = "??";
                        }
                        // GetBinaryOperatorName and GetUnaryOperatorName return null for a token
                        // missing from the tables; only this operator is skipped and the caller
                        // keeps visiting.
                        if (operatorName == null)
                            return true; // Skip that operator.
                        methodName.Append(operatorName);
                    }
                    else if (methodNameSuffix.StartsWith("implicit operator"))
                    {
                        // Several conversion operators can exist with the same parameters, so
                        // addOperatorSignature makes the private overload append "~" plus the
                        // return type to keep the names apart.
                        methodName.Append("Implicit");
                        addOperatorSignature = true;
                    }
                    else if (methodNameSuffix.StartsWith("explicit operator"))
                    {
                        methodName.Append("Explicit");
                        addOperatorSignature = true;
                    }

                    break;

                // A dotted function name here is an explicit interface implementation such as
                // "IDisposable.Dispose".
                default:


                    if (codeFunction.Name.Contains("."))
                    {
                        methodName = new StringBuilder(parentName);
                        methodName.Append(".");

                        // The part before the split is used to find the matching interfaces on the
                        // parent; the part after it is the member name appended after each
                        // interface.
                        NameUtils.SplitDottedName(codeFunction.Name, out var interfaceEndString, out var methodNameEnd);
                        var interfaceStart = methodName.Length;
                        var interfaceList = new List<CodeInterface2>();
                        // Can add several interfaces, for example different generic instances
                        // sharing the same short name; each gets its own visit.
                        PopulateInterfaceImplementations(codeFunction.Parent, interfaceEndString, interfaceList);

                        foreach (var myInterface in interfaceList)
                        {
                            // Truncates back to "Parent." so every iteration starts from the same
                            // prefix instead of accumulating earlier interface names.
                            methodName.Remove(interfaceStart, methodName.Length - interfaceStart);
                            methodName.Append(myInterface.FullName);
                            methodName.Append('.');
                            methodName.Append(methodNameEnd);
                            // Calls the StringBuilder overload (not this method again); interface
                            // methods are never treated as operators or conversions here.
                            if (!VisitCodeFunction(methodName, codeFunction, false, false, activator)) return false;
                        }
                        // If no interface matched, nothing is visited and the result is still
                        // true.
                        return true;
                    }
                    else
                    {
                        // Ordinary methods start from the code model's full name, so parentName is
                        // not used on this path.
                        methodName = new StringBuilder(codeFunction.FullName);
                    }

                    break;
            }

            // Now we have have processes the special circumstances. Time to continue to the generic treatment
            return this.VisitCodeFunction(methodName, codeFunction, isOperator, addOperatorSignature, activator);
        }

        /// <summary>
        /// Returns the semantic's enum name (for example "Addition") to be appended after "op_", or
        /// null, with a trace warning, when the token is not a known binary operator.
        /// </summary>
        private static string GetBinaryOperatorName(string signature)
        {
            OperatorSemantic s;
            if (!binaryOperatorsSymbolToSemantic.TryGetValue(signature, out s))
            {
                TraceUtility.TraceWarning("Unknown binary operator signature: {0}.", signature);
                return null;
            }

            // The enum name is the IL suffix, so renaming an OperatorSemantic member changes every
            // generated operator name.
            return s.ToString();
        }

        /// <summary>
        /// Same lookup as GetBinaryOperatorName, against the unary table; "operator !" yields
        /// "LogicalNegation".
        /// </summary>
        private static string GetUnaryOperatorName(string signature)
        {
            OperatorSemantic s;
            if (!unaryOperatorsSymbolToSemantic.TryGetValue(signature, out s))
            {
                TraceUtility.TraceWarning("Unknown unary operator signature: {0}.", signature);
                return null;
            }

            return s.ToString();
        }

        /// <summary>
        /// Keyword C# uses for out parameters.
        /// </summary>
        protected override string ParamKeywordOutName
        {
            get { return "out"; }
        }

        protected override string ParamKeywordRefName
        {
            get { return "ref"; }
        }

        /// <summary>
        /// Returns the nameTranslations field, consulted through TranslatePropertyName when
        /// property and accessor names are built.
        /// </summary>
        protected override IList<string> PropertyNameTranslations
        {
            get { return this.nameTranslations; }
        }

        #endregion

        #region Class view

        /// <summary>
        /// Maps CLR type names to the C# keywords used when displaying names, so "System.Int32" is
        /// shown as "int"; the static constructor inverts it into reverseTypeAliases.
        /// </summary>
        static readonly ImmutableDictionary<string, string> directTypeAliases = new Dictionary<string, string>
                                                                                {
            {"System.SByte", "sbyte"},
            {"System.Byte", "byte"},
            {"System.Int16", "short"},
            {"System.UInt16", "ushort"},
            {"System.Char", "char"},
            {"System.Int32", "int"},
            {"System.UInt32", "uint"},
            {"System.Int64", "long"},
            {"System.UInt64", "ulong"},
            {"System.Single", "float"},
            {"System.Double", "double"},
            {"System.Decimal", "decimal"},
            {"System.Boolean", "bool"},
            {"System.Object", "object"},
            {"System.String", "string"},
                                                                                }.ToImmutableDictionary();

        /// <summary>
        /// Filled only in the static constructor.
        /// </summary>
        static readonly ImmutableDictionary<string, string> reverseTypeAliases;
        /// <summary>
        /// Writes a bracketed, comma-separated list of parameter types using the given bracket
        /// pair. It writes nothing when the list is null, when it is empty and
        /// DisplayEmptyParenthesis is off, or when the TypeName option is set.
        /// </summary>
        private void BuildClassViewParameterName( StringBuilder stringBuilder, string[] parameters,
            ClassViewNameOptions options, char[] parenthesis )
        {
            // && binds tighter than ||, so an empty list is suppressed only without
            // DisplayEmptyParenthesis, while a null list and the TypeName option always suppress
            // output.
            if ( parameters == null || parameters.Length == 0 && ( options & ClassViewNameOptions.DisplayEmptyParenthesis ) == 0 ||
                 ( options & ClassViewNameOptions.TypeName ) != 0 )
                return;


            // parenthesis[0] opens and parenthesis[1] closes; callers pass either "()" or "[]" for
            // indexers.
            stringBuilder.Append( parenthesis[0] );
            for ( int paramIndex = 0; paramIndex < parameters.Length; ++paramIndex )
            {
                if ( paramIndex > 0 )
                    stringBuilder.Append( ", " );
                // Each type goes through directTypeAliases, so ["System.Int32", "System.String"]
                // can render as "(int, string)".
                this.BuildClassViewTypeName( stringBuilder, parameters[ paramIndex ], options, directTypeAliases );
            }
            stringBuilder.Append( parenthesis[1] );
        }
        /// <summary>
        /// Writes the member name, prefixed by its interface type and a dot when the declaration is
        /// an explicit interface implementation and HideInterface is not set.
        /// </summary>
        private void BuildClassViewMemberName(
        StringBuilder stringBuilder,
        string memberName,
        string interfaceName,
        ClassViewNameOptions options)
        {
            // An empty interface name means an ordinary member, so no prefix is written.
            if ((options & ClassViewNameOptions.HideInterface) == 0 && !string.IsNullOrEmpty(interfaceName))
            {
                // The interface name is interfaceName without last part.

                this.BuildClassViewTypeName(stringBuilder, interfaceName, options, directTypeAliases);
                stringBuilder.Append('.');
            }

            stringBuilder.Append(memberName);
        }

        /// <summary>
        /// Accessors are shown as their parent member's class-view name followed by the accessor
        /// semantic in lower case.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            AccessorDeclarationInfo accessor,
            ClassViewNameOptions options)
        {
            base.BuildClassViewName(stringBuilder, (DeclarationInfo) accessor.ParentMember, options);
            stringBuilder.Append('.');
            // Lower-casing the enum name means a renamed AccessorSemantic member changes the
            // displayed text.
            stringBuilder.Append(accessor.Semantic.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// C# shows a constructor as its type's short name, so "Ns.Point" with two int parameters
        /// becomes the type followed by ".Point(int, int)".
        /// </summary>
        public override void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor,
            ClassViewNameOptions options )
        {
            // The short name is taken from the declaring type's full name, not from the
            // constructor's own member name.
            string constructorName = NameUtils.GetShortTypeName( constructor.DeclaringType.FullName );

            this.BuildClassViewName( stringBuilder, constructor.DeclaringType, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( constructorName );
            // DisplayEmptyParenthesis is forced so that a parameterless constructor still shows
            // "()".
            this.BuildClassViewParameterName( stringBuilder, constructor.GetParameters(),
                options | ClassViewNameOptions.DisplayEmptyParenthesis, parenthesis );
        }

        /// <summary>
        /// Renders a property as type plus member name, or as "this[...]" for an indexer; plain
        /// properties keep the caller's options, so no "()" appears when they have no parameters.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            PropertyDeclarationInfo property,
            ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, property.DeclaringType, options);

            // An indexer is recognised by the member name "Item", the name C# gives indexers by
            // default.
            if (property.MemberName == "Item")
            {
                // Indexer
                stringBuilder.Append(".this");
                // HideIndexerParameters leaves just ".this" with no bracket list.
                if ((options & ClassViewNameOptions.HideIndexerParameters) == 0)
                {
                    this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, brackets);
                }
            }
            else
            {
                // Normal property

                stringBuilder.Append('.');
                // Explicit implementations get their interface prefix here, for example
                // "Ns.C.IList.Count".
                this.BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
                // Uses parentheses, not brackets, for parameters of a non-indexer property.
                this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, parenthesis);
            }
        }

        /// <summary>
        /// Events are type name, dot and member name, with an interface prefix for explicit
        /// implementations; they have no parameter list.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            EventDeclarationInfo @event,
            ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, @event.DeclaringType, options);
            stringBuilder.Append('.');
            this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
        }
        /// <summary>
        /// Renders a method as type plus member name and an always-present parameter list; Finalize
        /// is shown in destructor form.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            MethodDeclarationInfo method,
            ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, method.DeclaringType, options);

            // "Finalize" is displayed as the C# destructor, for example "Ns.Point.~Point()".
            if (method.MemberName == "Finalize")
            {
                stringBuilder.Append(".~");
                stringBuilder.Append(NameUtils.GetShortTypeName(method.DeclaringType.FullName));
            }
            else
            {
                stringBuilder.Append('.');
                string memberName = method.MemberName;
                // Adds a space after each comma in the member name, for example generic arguments
                // "Map<K,V>" become "Map<K, V>"; the visit path removes these spaces again, so
                // both forms stay consistent.
                if ((options & ClassViewNameOptions.NoSpaceInList) == 0)
                {
                    memberName = memberName.Replace(",", ", ");
                }
                this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);
            }

            // DisplayEmptyParenthesis is forced, so a parameterless method shows "()", unlike a
            // property.
            this.BuildClassViewParameterName(stringBuilder, method.GetParameters(),
                options | ClassViewNameOptions.DisplayEmptyParenthesis, parenthesis);
        }

        /// <summary>
        /// Renders operators in C# syntax, either "operator +(...)" or "implicit operator Target
        /// (Source)" for conversions.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            OperatorDeclarationInfo @operator,
            ClassViewNameOptions options)
        {
            // The declaring type is written from its raw full name here, without alias or option
            // processing, unlike the other overloads.
            stringBuilder.Append(@operator.DeclaringType.FullName);
            stringBuilder.Append('.');

            // Conversion is tested as a flag bit, so both implicit and explicit semantics take
            // this branch.
            if ((@operator.Semantic & OperatorSemantic.Conversion) != 0) // Conversion operator
            {
                // The indexer throws KeyNotFoundException for a semantic missing from
                // operatorsSemanticToSymbol, so every semantic a declaration can carry needs an
                // entry.
                stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);
                stringBuilder.Append(" operator");
                // With IncludeConversionType, the source and target types are listed together in
                // one parenthesis, mirroring the IL name.
                if ((options & ClassViewNameOptions.IncludeConversionType) != 0)
                {
                    // IL name is op_Conversion(ParamType,ConvType)
                    string[] parameters = new[]
                                              {
                                                  @operator.GetParameters()[0],
                                                  @operator.ConversionTypeName
                                              };
                    stringBuilder.Append(' ');
                    this.BuildClassViewParameterName(stringBuilder, parameters, options, parenthesis);
                }
                else if ((options & ClassViewNameOptions.TypeName) == 0)
                {
                    // IL name is op_Conversion(ParamType)
                    stringBuilder.Append(' ');
                    // Without that option, the target type comes before the parameter list, as
                    // written in C#: "explicit operator int (Ns.Money)".
                    this.BuildClassViewTypeName(stringBuilder, @operator.ConversionTypeName, options, directTypeAliases);
                    stringBuilder.Append(' ');
                    this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
                }
            }
            else
            {
                // Normal operator
                stringBuilder.Append("operator ");
                // No space between the symbol and the list, so a binary plus renders as "operator
                // +(Ns.V, Ns.V)".
                stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);
                this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
            }
        }
        /// <summary>
        /// Types use the CLR-to-keyword aliases, so "System.String" can display as "string".
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            TypeDeclarationInfo type,
            ClassViewNameOptions options)
        {
            this.BuildClassViewTypeName(stringBuilder, type.FullName, options, directTypeAliases);
        }
        /// <summary>
        /// Bracket pairs passed to BuildClassViewParameterName: parentheses for methods, brackets
        /// for indexers.
        /// </summary>
        static readonly char[] parenthesis = new[] { '(', ')' };
        static readonly char[] brackets = new[] { '[', ']' };
        /// <summary>
        /// Fields are shown as type plus name, except compiler-generated auto-property backing
        /// fields, which show the property name.
        /// </summary>
        public override void BuildClassViewName(
            StringBuilder stringBuilder,
            FieldDeclarationInfo field,
            ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, field.DeclaringType, options);
            stringBuilder.Append('.');

            // The match is unanchored, so the backing-field pattern is found anywhere in the
            // member name.
            Match match = propertyBackingFieldRegex.Match(field.MemberName);

            if (match.Success)
            {
                // "<Count>k__BackingField" displays as "Count".
                stringBuilder.Append(match.Groups["property"].Value);
            }
            else
            {
                stringBuilder.Append(field.MemberName);
            }
        }

        /// <summary>
        /// Reports backing fields of auto-properties as AutoProperty so they display as the
        /// property rather than as a field; every other declaration keeps the base decision.
        /// </summary>
        public override DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            // The cast is safe only because Kind was checked first; && short-circuits so non-field
            // declarations never reach it.
            if (declaration.Kind == DeclarationKind.Field &&
                propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo) declaration).MemberName))
            {
                return DeclarationKind.AutoProperty;
            }
            return base.GetDisplayDeclarationKind(declaration);
        }

        #endregion

        #region Code Visiting


        /// <summary>
        /// Finishes a function name built by the public visitor: normalises commas, appends
        /// parameters and, for conversions, the return type, then visits the function and each of
        /// its parameters. Returns false as soon as the visitor asks to stop.
        /// </summary>
        private bool VisitCodeFunction(StringBuilder methodName, CodeFunction2 codeFunction, bool isOperator,
            bool addOperatorSignature, ICodeElementVisitor activator)
        {

            // Removes the space after commas so generic names written as "Map<K, V>" match the
            // comma-only form.
            methodName.Replace(", ", ",");

            // Null means there is no extra parameter type beyond the function's own parameters.
            this.AppendParameters(methodName, codeFunction, null);

            // Conversion operators get "~" plus their return type, for example
            // "Ns.Money.op_Implicit(Ns.Money)~System.Int32", keeping overloads that differ only by
            // return type apart.
            if (addOperatorSignature)
            {
                methodName.Append("~").Append(CodeElementExtensions.GetTypeSafe(codeFunction).AsFullName);
            }

            string asString = methodName.ToString();
            // A parameterless function is registered without "()", so "Ns.Point.Reset()" becomes
            // "Ns.Point.Reset".
            if (asString.EndsWith("()"))
                asString = asString.Substring(0, asString.Length - 2);

            // Operators use their own locator; every other function uses the method locator.
            if (!activator.VisitCodeElement(asString, codeFunction, null, isOperator ? this.operatorCodeLocator : this.methodCodeLocator))
                return false;

            // Each parameter is named "function@parameter", for example "Ns.Point.Move@dx", and
            // visited with the default locator.
            foreach (CodeParameter2 parameter in CodeElementExtensions.GetSafeEnumerable(codeFunction.Parameters))
            {
                if (!activator.VisitCodeElement(asString + "@" + parameter.Name, parameter, null, DefaultCodeLocator))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Visits a property, its getter and setter, and its hidden backing field. The property
        /// itself is visited under a name only when TranslatePropertyName handled it or the name is
        /// not dotted.
        /// </summary>
        protected override bool VisitCodeProperty(CodeProperty codeProperty, string parentName, ICodeElementVisitor activator)
        {
            StringBuilder propertyName = new StringBuilder(parentName);
            bool aliasTranslated = false;

            propertyName.Append(".");
            // TranslatePropertyName returns false when it did not write a name, leaving the plain
            // or explicit-interface handling below to supply one.
            if (!this.TranslatePropertyName(propertyName, null, codeProperty.Name))
            {
                // The name is not a known alias

                if (codeProperty.Name.Contains("."))
                {
                    // This property has an explicit interface implementation. 
                    // We cannot visit this property until we know about all possible interface implementations.
                    aliasTranslated = true;
                }
                else
                {
                    // It is fine to visit this element now.
                    propertyName.Append(codeProperty.Name);
                }
            }

            // For a dotted (explicit interface) name, propertyName stays as "Parent." and the
            // property itself is not visited; the accessors are still visited below.
            if (!aliasTranslated)
            {
                // It is fine to visit the property right away.
                this.AppendParameters(propertyName, codeProperty);
                if (!activator.VisitCodeElement(propertyName.ToString(), codeProperty, null, this.propertyCodeLocator))
                    return false;
            }

            // The getter is visited with no extra parameter type.
            if (!this.VisitPropertyAccessor(codeProperty, codeProperty.Getter, parentName, propertyName.ToString(), "get_", null, "Getter", activator))
                return false;

            string typeName;
            // The property type may be unavailable; InvalidOperationException is traced and the
            // setter is then skipped instead of failing the whole walk.
            try
            {
                typeName = codeProperty.GetTypeSafe().AsFullName;
            }
            catch (InvalidOperationException e)
            {
                TraceUtility.TraceWarning("Cannot get type of property {0}: {1}", codeProperty.FullName, e.Message);
                typeName = null;
            }

            // The type is the setter's extra value parameter type, so without it the setter is not
            // visited.
            if (typeName != null)
            {
                if (!this.VisitPropertyAccessor(codeProperty, codeProperty.Setter, parentName,
                        propertyName.ToString(), "set_", typeName, "Setter", activator))
                    return false;
            }


            // Registers the compiler-generated backing field that auto-properties produce, under
            // the same "<Name>k__BackingField" form the class-view regex recognises.
            if (!activator.VisitHiddenCodeElement(string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
                    propertyName.ToString(), codeProperty, this.propertyCodeLocator, null, "Backing field"))
                return false;

            return true;
        }

        /// <summary>
        /// Visits one accessor under its IL name ("get_" or "set_" plus the property name and
        /// parameters). For explicit interface implementations it visits once per matching
        /// interface on the parent class. A missing accessor counts as success.
        /// </summary>
        private bool VisitPropertyAccessor(CodeProperty codeProperty, CodeFunction codePropertyFunction, string parentName, string propertyName,
            string accessorPrefix, string additionalParameterType, string semantic, ICodeElementVisitor activator)
        {
            // A property without this accessor has nothing to visit.
            if (codePropertyFunction == null)
                return true;
            StringBuilder fullName = new StringBuilder(parentName);
            fullName.Append(".");
            // When TranslatePropertyName succeeds, fullName already holds the accessor name and
            // only parameters are appended below.
            if (!this.TranslatePropertyName(fullName, accessorPrefix, codeProperty.Name))
            {
                if (codeProperty.Name.Contains(".") && codeProperty.Name.Contains("."))
                {
                    // It's an interface implementation. We need to iterate all implementations.
                    List<CodeInterface2> interfaceList = new List<CodeInterface2>();
                    // The part before the split finds the interfaces; the part after it follows
                    // the accessor prefix, giving names such as "Ns.C.Ns.IShape.get_Area".
                    NameUtils.SplitDottedName(codeProperty.Name, out var interfaceEndString, out string methodNameEnd);
                    CodeClass codeClass;
                    // Reading Parent can throw in the code model; any exception is treated as "no
                    // parent" and is traced below.
                    try
                    {
                        codeClass = codeProperty.Parent;
                    }
                    catch
                    {
                        codeClass = null;
                    }
                    // Without a parent no interfaces can be found, so nothing is visited, but the
                    // result is still true.
                    if (codeClass != null)
                    {
                        PopulateInterfaceImplementations(codeClass, interfaceEndString, interfaceList);
                        // Marks the end of "Parent." so each interface iteration rebuilds its name
                        // from that point.
                        var binder = fullName.Length;
                        foreach (var codeInterface in interfaceList)
                        {
                            fullName.Remove(binder, fullName.Length - binder);
                            fullName.Append(codeInterface.FullName);
                            fullName.Append('.');
                            fullName.Append(accessorPrefix);
                            fullName.Append(methodNameEnd);
                            // For setters, additionalParameterType adds the property type as the
                            // value parameter.
                            this.AppendParameters(fullName, codePropertyFunction as CodeFunction2, additionalParameterType);

                            if (!activator.VisitCodeElement(fullName.ToString(), codePropertyFunction, semantic, this.accessorCodeLocator))
                                return false;
                        }
                    }
                    else
                    {
                        // The warning carries the caller's propertyName, which on this path may
                        // hold only "Parent.".
                        TraceUtility.TraceWarning("Cannot get the parent of property '{0}'.", propertyName);
                    }

                    // Explicit implementations return here, so they get no hidden backing-field
                    // entry.
                    return true;
                }
                else
                {
                    // Ordinary accessor name, for example "get_Count".
                    fullName.Append(accessorPrefix);
                    fullName.Append(codeProperty.Name);
                }
            }

            // The cast yields null when the accessor is not a CodeFunction2.
            this.AppendParameters(fullName, codePropertyFunction as CodeFunction2, additionalParameterType);
            if (!activator.VisitCodeElement(fullName.ToString(), codePropertyFunction, semantic, this.accessorCodeLocator))
                return false;

            // The hidden entry describes the accessor of the compiler-generated field, for example
            // "Backing field getter", and is attached to the accessor name built above.
            if (!activator.VisitHiddenCodeElement(string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name), fullName.ToString(), codePropertyFunction, this.accessorCodeLocator, semantic, "Backing field " + semantic.ToLowerInvariant()))
                // The function is hidden
                return false;
            return true;
        }

        /// <summary>
        /// Returns the injected locator reference.
        /// </summary>
        public override ICodeLocator CodeLocator
        {
            get { return this.codeLocator; }
        }

        /// <summary>
        /// Attribute insertion is delegated to DteAttributeAdder, which works on the code model.
        /// </summary>
        public override void AddAttribute(FileCodeModel fileCodeModel, AttributeDescription attribute)
        {
            DteAttributeAdder.AddAttribute(fileCodeModel, attribute);
        }

        /// <summary>
        /// Visits an event and its add and remove methods once for the class itself and once per
        /// implemented interface. When an accessor has no code, the compiler-generated one is
        /// registered as a hidden element.
        /// </summary>
        protected override bool VisitCodeEvent(CodeEvent codeEvent, string typeName, ICodeElementVisitor activator)
        {
            List<CodeInterface2> interfaces = new List<CodeInterface2>();
            // A null entry stands for the event's own name with no interface prefix and is always
            // processed first.
            interfaces.Add(null);
            // An empty interfaceEndString is passed here, unlike the dotted-name searches for
            // methods and properties.
            PopulateInterfaceImplementations(codeEvent.Parent, "", interfaces);

            foreach (CodeInterface2 codeInterface in interfaces)
            {
                // For an interface the prefix is a dot plus its full name, giving
                // "Ns.C.Ns.INotify.Changed".
                string interfaceName = codeInterface == null ? "" : "." + codeInterface.FullName;
                string fullName = string.Format("{0}{1}.{2}", typeName, interfaceName, codeEvent.Name);

                // Register implicit methods
                string eventAdder = string.Format("{0}{1}.add_{2}({3})", typeName, interfaceName, codeEvent.Name, codeEvent.GetTypeSafe().AsFullName);
                // Adder and remover take the delegate type as their single parameter, for example
                // "Ns.C.remove_Changed(System.EventHandler)".
                string eventRemover = string.Format("{0}{1}.remove_{2}({3})", typeName, interfaceName, codeEvent.Name, codeEvent.GetTypeSafe().AsFullName);

                activator.VisitCodeElement(fullName, codeEvent, null, this.DefaultCodeLocator);

                // A non-null Adder means an explicit add block exists in the source and can be
                // located.
                if (codeEvent.Adder != null)
                {
                    if (!activator.VisitCodeElement(eventAdder, codeEvent.Adder, "AddOn", this.accessorCodeLocator))
                        return false;
                }
                else
                {
                    // Field-like events have no add block, so the generated add method is tied to
                    // the event's name with the "AddOn" semantic.
                    if (!activator.VisitHiddenCodeElement(eventAdder, fullName, codeEvent, this.DefaultCodeLocator, "AddOn", "Add semantic"))
                        return false;
                }

                if (codeEvent.Remover != null)
                {
                    if (!activator.VisitCodeElement(eventRemover, codeEvent.Remover, "RemoveOn", this.accessorCodeLocator))
                        return false;
                }
                else
                {
                    if (!activator.VisitHiddenCodeElement(eventRemover, fullName, codeEvent, DefaultCodeLocator, "RemoveOn", "Remove semantic"))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fields are visited as "Type.Name" with the default locator; the visitor's result is
        /// passed back as-is.
        /// </summary>
        protected override bool VisitCodeVariable(CodeVariable codeVariable, string typeName, ICodeElementVisitor activator)
        {
            string fullName = typeName + "." + codeVariable.Name;

            if (!activator.VisitCodeElement(fullName, codeVariable, null, this.DefaultCodeLocator))
                return false;

            return true;
        }

        /// <summary>
        /// Finds the interfaces of parent whose name matches interfaceEndString, after converting
        /// that C# spelling to IL form, and appends them to interfaceList without clearing it.
        /// </summary>
        protected void PopulateInterfaceImplementations(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
        {
            StringBuilder strBuilder = new StringBuilder(128);
            // reverseTypeAliases maps keywords back to CLR names, so an interface written with
            // "int" in source can match an IL name using "System.Int32".
            this.BuildClassViewTypeName(strBuilder, interfaceEndString, ClassViewNameOptions.IlName, reverseTypeAliases);
            PopulateInterfaceImplementationsRecursive(parent, strBuilder.ToString(), interfaceList);
        }

        /// <summary>
        /// Recognises generated C# files by suffix, ignoring case: "Form1.Designer.cs" and
        /// "App.g.i.cs" both return true, "Program.cs" false.
        /// </summary>
        public override bool IsGeneratedFile(string filePath)
        {
            return filePath.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
                   || filePath.EndsWith(".g.i.cs", StringComparison.OrdinalIgnoreCase)
                   || filePath.EndsWith(".designer.cs", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>
        /// Several members share a value (many equal 1), so ToString on a value of this enum may
        /// print a name from a different group than the one meant.
        /// </summary>
        [Flags]
        private enum NodeFlags : int
        {
            NF_CALL_HADERROR = 65536,
            NF_CHECK_FOR_UNARY_MINUS = 1,
            NF_CONST_DECL = 16,
            NF_CONSTRAINT_NEWABLE = 1,
            NF_CONSTRAINT_REFTYPE = 2,
            NF_CONSTRAINT_VALTYPE = 4,
            NF_FABRICATED = 4194304,
            NF_FIXED_DECL = 64,
            NF_GLOBAL_QUALIFIER = 4,
            NF_GOTO_CASE = 2,
            NF_MEMBERREF_EMPTYARGS = 1,
            NF_MOD_ABSTRACT = 1,
            NF_MOD_ACCESSMODIFIERS = 120,
            NF_MOD_EXTERN = 1024,
            NF_MOD_INTERNAL = 32,
            NF_MOD_LAST = 131072,
            NF_MOD_LAST_KWD = 8192,
            NF_MOD_MASK = 131071,
            NF_MOD_NEW = 2,
            NF_MOD_OVERRIDE = 4,
            NF_MOD_PARTIAL = 16384,
            NF_MOD_PRIVATE = 8,
            NF_MOD_PROTECTED = 16,
            NF_MOD_PUBLIC = 64,
            NF_MOD_READONLY = 2048,
            NF_MOD_SEALED = 128,
            NF_MOD_STATIC = 256,
            NF_MOD_UNSAFE = 8192,
            NF_MOD_VAR = 131072,
            NF_MOD_VIRTUAL = 512,
            NF_MOD_VOLATILE = 4096,
            NF_NAME_LITERAL = 2,
            NF_NAME_MISSING = 1,
            NF_PARMMOD_OUT = 32768,
            NF_PARMMOD_REF = 16384,
            NF_PARMMOD_THIS = 8192,
            NF_STMT_HADERROR = 256,
            NF_TRY_CATCH = 4,
            NF_TRY_FINALLY = 8,
            NF_UNCHECKED = 1,
            NF_USING_DECL = 128,
            NF_VARDECL_ARRAY = 2,
            NF_VARDECL_EXPR = 1,
            NF_VARDECL_VAR = 4,
            NFEX_CTOR_BASE = 1,
            NFEX_CTOR_THIS = 2,
            NFEX_EVENT = 64,
            NFEX_METHOD_NOBODY = 4,
            NFEX_METHOD_PARAMS = 32,
            NFEX_METHOD_VARARGS = 16,
            NFEX_PARSED_FOR_ERRORS = 8,
        }

        /// <summary>
        /// Each value is written explicitly, so reordering members does not change their numbers;
        /// NONE comes after every named kind.
        /// </summary>
        private enum NodeKind : int
        {
            Accessor = 0,
            AliasName = 1,
            AnonymousBlock = 2,
            AnonymousTypeCreation = 3,
            AnonymousTypeInitializer = 4,
            ArgumentList = 5,
            ArrayCreation = 6,
            ArrayInitializer = 7,
            ArrayType = 8,
            Arrow = 9,
            Attribute = 10,
            AttributeArgument = 11,
            AttributeDeclaration = 12,
            BinaryOperator = 13,
            Block = 14,
            Break = 15,
            Call = 16,
            Case = 17,
            CaseLabel = 18,
            Catch = 19,
            Checked = 20,
            ClassDeclaration = 21,
            CollectionCreation = 22,
            CollectionInitializer = 23,
            ComplexElementInitializer = 24,
            Const = 25,
            Constraint = 26,
            ConstValue = 27,
            Continue = 28,
            Constructor = 29,
            Contravariant = 30,
            Covariant = 31,
            DeclarationStatement = 32,
            DelegateDeclaration = 33,
            Dereference = 34,
            Do = 35,
            Dot = 36,
            Destructor = 37,
            EmptyList = 38,
            EmptyStatement = 39,
            EnumDeclaration = 40,
            EnumMember = 41,
            ExpressionStatement = 42,
            Field = 43,
            FixedStatement = 44,
            For = 45,
            Foreach = 46,
            From = 47,
            GenericName = 48,
            Goto = 49,
            GroupBy = 50,
            If = 51,
            ImplicitlyTypedArrayCreation = 52,
            Index = 53,
            Indexer = 54,
            InterfaceDeclaration = 55,
            Join = 56,
            JoinInto = 57,
            Label = 58,
            Let = 59,
            List = 60,
            Lock = 61,
            Member = 62,
            Method = 63,
            Name = 64,
            NamedAssignment = 65,
            NamedArgumentSpecification = 66,
            NamedType = 67,
            NamespaceDeclaration = 68,
            NestedType = 69,
            NullableType = 70,
            ObjectCreation = 71,
            ObjectInitializer = 72,
            Operator = 73,
            OpenName = 74,
            OpenType = 75,
            OperatorMethod = 76,
            OrderBy = 77,
            OrderingAscending = 78,
            OrderingDescending = 79,
            Parameter = 80,
            ParenthesizedLambda = 81,
            IncompleteMember = 82,
            PointerType = 83,
            PredefinedType = 84,
            Property = 85,
            Query = 86,
            QueryContinuation = 87,
            Return = 88,
            Select = 89,
            SimpleLambda = 90,
            StackAlloc = 91,
            StructDeclaration = 92,
            Switch = 93,
            Throw = 94,
            TransparentIdentifier = 95,
            Try = 96,
            TypeWithAttribute = 97,
            UnaryOperator = 98,
            Unsafe = 99,
            UsingStatement = 100,
            UsingDirective = 101,
            VariableDeclaration = 102,
            Where = 103,
            While = 104,
            Yield = 105,
            NONE = 106,
        }
    }
}
