/*
 * Translates Visual Studio's C# code model into the dotted, metadata-style names the base language
 * adapter works with, and renders declaration infos back as C# Class View strings. During a visit,
 * the overridden Visit methods build a name for each function, property, event and field, such as
 * Type..ctor, Type.op_Addition or Type.get_Name(...), expand explicit interface implementations
 * into one name per matching interface, and hand each name with a code locator to the
 * ICodeElementVisitor. Most visitor calls return false to the caller as soon as the visitor
 * returns false. The BuildClassViewName overloads go the other way, producing C# syntax such as
 * operator +, this[...] and ~Type, with C# keywords in place of System type names. Static tables
 * built once in the static constructor link operator semantics to symbols and System type names to
 * keywords in both directions, and all locators share one CSharpCodeParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.Extensibility;
using PostSharp.HQ;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.TypeForwarding;
using PostSharp.VisualStudio.Utils;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    internal class CSharpLanguageAdapter : BaseLanguageAdapter
    {
        /// <summary>
        /// Spellings handed to the base TranslatePropertyName through PropertyNameTranslations;
        /// "Item" and "this" are the two names an indexer appears under (the Class View builder
        /// below turns "Item" into "this").
        /// </summary>
        private readonly IList<string> nameTranslations;
        /// <summary>
        /// Chosen for ordinary functions in the inner VisitCodeFunction; operatorCodeLocator takes
        /// its place when the function is an operator.
        /// </summary>
        private readonly MethodCodeLocator methodCodeLocator;
        /// <summary>
        /// Used for the property element itself and for its hidden backing-field entry.
        /// </summary>
        private readonly PropertyCodeLocator propertyCodeLocator;
        private readonly OperatorCodeLocator operatorCodeLocator;
        /// <summary>
        /// Used for property get/set functions and for event add/remove functions that exist in
        /// source.
        /// </summary>
        private readonly AccessorCodeLocator accessorCodeLocator;
        private readonly TypeForwardingService typeForwardingService = new TypeForwardingService();
        /// <summary>
        /// Returned by the CodeLocator property; built from the same parser as the specialised
        /// locators.
        /// </summary>
        private readonly CodeLocator codeLocator;

        /// <summary>
        /// Symbol-to-semantic lookups for operators declared with two parameters, filled from
        /// operatorsSemanticToSymbol in the static constructor.
        /// </summary>
        private static readonly Dictionary<string, OperatorSemantic> binaryOperatorsSymbolToSemantic;
        /// <summary>
        /// Symbol-to-semantic lookups for operators declared with one parameter; kept apart from
        /// the binary table because a symbol such as "-" names both Subtraction and UnaryNegation.
        /// </summary>
        private static readonly Dictionary<string, OperatorSemantic> unaryOperatorsSymbolToSemantic;
        /// <summary>
        /// Master operator table; its symbols are printed by the operator Class View builder, and
        /// the two symbol-to-semantic tables are derived from it.
        /// </summary>
        private static readonly Dictionary<OperatorSemantic, string> operatorsSemanticToSymbol;
        /// <summary>
        /// Maps System type full names to C# keywords, for example "System.Int32" to "int"; passed
        /// when rendering Class View type names.
        /// </summary>
        private static readonly Dictionary<string, string> directTypeAliases;
        /// <summary>
        /// Keyword-to-System-name inverse of directTypeAliases, for example "int" to
        /// "System.Int32"; passed when normalising interface names before matching implementations.
        /// </summary>
        private static readonly Dictionary<string, string> reverseTypeAliases;
        /// <summary>
        /// Delimiters for method, constructor, operator and ordinary property parameter lists.
        /// </summary>
        private static readonly char[] parenthesis;
        /// <summary>
        /// Delimiters for indexer parameter lists, giving this[...].
        /// </summary>
        private static readonly char[] brackets;


        /// <summary>
        /// Builds the shared lookup tables once per process; the per-instance code only reads them.
        /// </summary>
        static CSharpLanguageAdapter()
        {
            // Besides symbols, conversion and truth operators map to the keywords "true", "false",
            // "implicit" and "explicit".
            operatorsSemanticToSymbol = new Dictionary<OperatorSemantic, string>
            {
                {OperatorSemantic.Addition, "+"},
                {OperatorSemantic.Subtraction, "-"  },
                {OperatorSemantic.Multiply, "*"  },
                {OperatorSemantic.Division, "/" },
                {OperatorSemantic.Modulus, "%"  },
                {OperatorSemantic.ExclusiveOr, "^"},
                {OperatorSemantic.BitwiseAnd, "&"},
                {OperatorSemantic.BitwiseOr,  "|"},
                {OperatorSemantic.LogicalAnd, "&&"},
                {OperatorSemantic.LogicalOr,  "||"},
                {OperatorSemantic.Assign,  "="},
                {OperatorSemantic.LeftShift, "<<" },
                {OperatorSemantic.RightShift, ">>" },
                {OperatorSemantic.Equality, "==" },
                {OperatorSemantic.GreaterThan, ">" },
                {OperatorSemantic.LessThan, "<" },
                {OperatorSemantic.Inequality, "!=" },
                {OperatorSemantic.GreaterThanOrEqual, ">=" },
                {OperatorSemantic.LessThanOrEqual, "<=" },
                {OperatorSemantic.MemberSelection, "." },
                {OperatorSemantic.RightShiftAssignment, ">>="  },
                {OperatorSemantic.MultiplicationAssignment, "*="  },
                {OperatorSemantic.PointerToMemberSelection, "->"  },
                {OperatorSemantic.SubtractionAssignment, "-="  },
                {OperatorSemantic.ExclusiveOrAssignment, "^="  },
                {OperatorSemantic.LeftShiftAssignment, "<<="  },
                {OperatorSemantic.ModulusAssignment, "%="  },
                {OperatorSemantic.AdditionAssignment, "+="  },
                {OperatorSemantic.BitwiseAndAssignment, "&="  },
                {OperatorSemantic.BitwiseOrAssignment, "|="  },
                {OperatorSemantic.Comma, ","  },
                {OperatorSemantic.DivisionAssignment, "/="  },
                {OperatorSemantic.Decrement, "--" },
                {OperatorSemantic.Increment, "++" },
                {OperatorSemantic.UnaryNegation, "-" },
                {OperatorSemantic.UnaryPlus, "+" },
                {OperatorSemantic.LogicalNot, "!" },
                {OperatorSemantic.True, "true"},
                {OperatorSemantic.False, "false"},
                {OperatorSemantic.AddressOf, "&" },
                {OperatorSemantic.OnesComplement, "~" },
                {OperatorSemantic.PointerDereference, "*" },
                {OperatorSemantic.Implicit, "implicit"},
                {OperatorSemantic.Explicit, "explicit"},
            };

            directTypeAliases = new Dictionary<string, string>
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
            };

            parenthesis = new[] { '(', ')' };
            brackets = new[] { '[', ']' };

            // Build reverse dictionaries
            binaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);
            // Both reverse tables are sized to the full operator count because the split between
            // them is only known while iterating.
            unaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);

            // Dictionary.Add throws on a duplicate key, so every symbol shared by two semantics
            // ("+", "-", "&", "*") must land on different sides of UnaryFlag, or the static
            // constructor fails and the type cannot be used.
            foreach (var pair in operatorsSemanticToSymbol)
            {
                if ((pair.Key & OperatorSemantic.UnaryFlag) != 0)
                {
                    unaryOperatorsSymbolToSemantic.Add(pair.Value, pair.Key);
                }
                else
                {
                    binaryOperatorsSymbolToSemantic.Add(pair.Value, pair.Key);
                }
            }

            // Each alias keyword is unique in directTypeAliases, so the inverse can use Add
            // without collisions.
            reverseTypeAliases = new Dictionary<string, string>(directTypeAliases.Count);
            foreach (var pair in directTypeAliases)
            {
                reverseTypeAliases.Add(pair.Value, pair.Key);
            }

        }

        /// <summary>
        /// The parser field is set by its initializer before this body runs, so every locator
        /// created here receives the same CSharpCodeParser instance.
        /// </summary>
        public CSharpLanguageAdapter()
            : base("C#", "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4", new Guid("{58F1BAD0-2288-45b9-AC3A-D56398F7781D}"))
        {
            this.codeLocator = new CodeLocator(this.parser);

            this.nameTranslations = new List<string>()
                                        {
                                            "this",
                                            "Item",
                                        };


            this.methodCodeLocator = new MethodCodeLocator(this.parser);
            this.operatorCodeLocator = new OperatorCodeLocator(this.parser);
            this.accessorCodeLocator = new AccessorCodeLocator(this.parser);
            this.propertyCodeLocator = new PropertyCodeLocator(this.parser);
        }

        protected override Dictionary<string, string> ReverseTypeAliases
        {
            get { return reverseTypeAliases; }
        }

        /// <summary>
        /// C# identifiers differ by case, so name comparisons in the base class must not fold case.
        /// </summary>
        public override bool IsCaseSensitive
        {
            get { return true; }
        }


        /// <summary>
        /// Builds the metadata-style name for a C# function and forwards it to the inner overload.
        /// A return of true means the walk continues; false is passed back as soon as any visit
        /// declines. Constructors, destructors and operators get synthesised names; explicit
        /// interface implementations are visited once per matching interface.
        /// </summary>
        protected override bool VisitCodeFunction(CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator)
        {
            StringBuilder methodName;
            bool isImplicitOrExplicit = false;
            bool isOperator = false;

            switch (codeFunction.GetFunctionKindSafe())
            {
                case vsCMFunction.vsCMFunctionConstructor:
                    methodName = new StringBuilder(parentName);
                    // Static constructors become "..cctor" and instance ones "..ctor"; with
                    // parentName "Ns.Foo" this gives "Ns.Foo..cctor" or "Ns.Foo..ctor".
                    if (codeFunction.IsShared)
                    {
                        methodName.Append("..cctor");
                    }
                    else
                    {
                        methodName.Append("..ctor");
                    }
                    break;

                // A C# destructor ~Foo is keyed as "Ns.Foo.Finalize"; the method Class View
                // builder maps Finalize back to ~Foo.
                case vsCMFunction.vsCMFunctionDestructor:
                    methodName = new StringBuilder(parentName);
                    methodName.Append(".Finalize");
                    break;

                case vsCMFunction.vsCMFunctionOperator:
                    isOperator = true;
                    methodName = new StringBuilder(parentName);
                    // Every operator name starts with "op_", followed by the semantic name, for
                    // example "Ns.Money.op_Addition".
                    methodName.Append(".op_");

                    string name = codeFunction.Name;

                    // The code model reports conversions as "implicit operator ..." or "explicit
                    // operator ...", which do not start with "operator", so testing the plain
                    // prefix first leaves them to the later branches.
                    if (name.StartsWith("operator"))
                    {
                        // For "operator +" the trimmed signature is "+", which is then looked up
                        // in the table chosen by parameter count.
                        string signature = codeFunction.Name.Substring("operator".Length).Trim();

                        string operatorName;

                        // The parameter count decides the table: "operator -" with two parameters
                        // resolves to Subtraction, with one to UnaryNegation.
                        if (codeFunction.Parameters.Count == 2)
                        {
                            operatorName = GetBinaryOperatorName(signature);
                        }
                        else if (codeFunction.Parameters.Count == 1)
                        {
                            operatorName = GetUnaryOperatorName(signature);
                        }
                        else
                        {
                            // Other parameter counts are not looked up; the literal "??" is
                            // appended as the operator name.
                            operatorName = "??";
                        }

                        // An unknown symbol skips just this function; returning true keeps the
                        // walk over its siblings going.
                        if (operatorName == null)
                        {
                            // Code is invalid.
                            return true;
                        }

                        methodName.Append(operatorName);
                    }
                    else if (name.StartsWith("implicit operator"))
                    {
                        // Marking the conversion makes the inner overload append "~" and the
                        // return type, since several op_Implicit or op_Explicit overloads can
                        // share the same parameter list and differ only in what they return.
                        methodName.Append("Implicit");
                        isImplicitOrExplicit = true;
                    }
                    else if (name.StartsWith("explicit operator"))
                    {
                        methodName.Append("Explicit");
                        isImplicitOrExplicit = true;
                    }
                    
                    break;

                default:
                    // A dotted function name such as "IDisposable.Dispose" is an explicit
                    // interface implementation; it is visited once for each interface of the
                    // parent that matches the written interface name.
                    if (codeFunction.Name.Contains("."))
                    {
                        methodName = new StringBuilder(parentName);
                        methodName.Append('.');

                        string interfaceFullName, interfaceMemberName;
                        NameUtils.SplitDottedName(codeFunction.Name, out interfaceFullName, out interfaceMemberName);

                        // Everything up to and including the dot after parentName is kept; each
                        // loop pass truncates back to this length before writing the next
                        // interface's name.
                        var methodPrefixLength = methodName.Length;

                        var interfaceList = new List<CodeInterface2>();

                        PopulateInterfaceImplementations(codeFunction.Parent, interfaceFullName, interfaceList);

                        foreach (var codeInterface2 in interfaceList)
                        {
                            methodName.Remove(methodPrefixLength, methodName.Length - methodPrefixLength);

                            // For interface System.IDisposable and parent "Ns.Foo" the key becomes
                            // "Ns.Foo.System.IDisposable.Dispose" before parameters are added.
                            methodName.Append(codeInterface2.FullName);
                            methodName.Append('.');
                            methodName.Append(interfaceMemberName);

                            // Explicit implementations are never treated as operators or
                            // conversions here, so the method locator is used and no return type
                            // is appended.
                            if (!this.VisitCodeFunction(methodName, codeFunction, false, false, activator))
                            {
                                return false;
                            }
                        }

                        // If no interface matches, nothing is visited and the walk still
                        // continues.
                        return true;
                    }
                    else
                    {
                        // Ordinary methods use the code model's own full name, which already
                        // includes the declaring type.
                        methodName = new StringBuilder(codeFunction.FullName);
                    }
                    
                    break;
            }
            
            return this.VisitCodeFunction(methodName, codeFunction, isOperator, isImplicitOrExplicit, activator);
        }

        /// <summary>
        /// Returns the enum member name of the semantic, for example "Addition" for "+", which the
        /// caller appends after "op_"; unknown symbols are traced and give null.
        /// </summary>
        private static string GetBinaryOperatorName(string signature)
        {
            OperatorSemantic operatorKind;

            if (!binaryOperatorsSymbolToSemantic.TryGetValue(signature, out operatorKind))
            {

                TraceUtility.TraceWarning("Unknown binary operator signature: {0}.", signature);
                return null;
            }

            return operatorKind.ToString();
        }
        /// <summary>
        /// Same lookup as GetBinaryOperatorName against the unary table, for example "!" to
        /// "LogicalNot"; null when the symbol is unknown.
        /// </summary>
        private static string GetUnaryOperatorName(string signature)
        {
            OperatorSemantic operatorKind;

            if (!unaryOperatorsSymbolToSemantic.TryGetValue(signature, out operatorKind))
            {

                TraceUtility.TraceWarning("Unknown unary operator signature: {0}.", signature);
                return null;
            }

            return operatorKind.ToString();
        }

        /// <summary>
        /// C# keywords for by-reference parameter modifiers, supplied to the base adapter.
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
        /// Gives the base class the indexer spellings held in nameTranslations.
        /// </summary>
        protected override IList<string> PropertyNameTranslations
        {
            get { return this.nameTranslations; }
        }

        #region Class View name building

        /// <summary>
        /// Initialised as a field initializer, so it already exists when the instance constructor
        /// hands it to the locators.
        /// </summary>
        private readonly BaseCodeParser parser = new CSharpCodeParser();

        /// <summary>
        /// Appends a delimited, comma-separated parameter list using the delimiters passed in, not
        /// the static field of the same name. Nothing is written when parameters is null, when
        /// IgnoreParameters is set (even together with ForceParenthesis), or when the list is empty
        /// and ForceParenthesis is not set; an empty list with ForceParenthesis gives "()".
        /// </summary>
        private void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
        {
            if (parameters == null || (parameters.Length == 0 && (options & ClassViewNameOptions.ForceParenthesis) == 0) || (options & ClassViewNameOptions.IgnoreParameters) != 0)
            {
                return;
            }

            stringBuilder.Append(parenthesis[0]);

            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(", ");
                }
                // Each parameter type is rendered with directTypeAliases, so System names can come
                // out as keywords such as int or string; parameters are separated by ", ".
                BuildClassViewTypeName(stringBuilder, parameters[i], options, directTypeAliases);
            }

            stringBuilder.Append(parenthesis[1]);
        }

        /// <summary>
        /// Writes a member name, preceded by "Interface." when the member is an explicit interface
        /// implementation, unless IgnoreDeclaringTypeOfMember suppresses that prefix.
        /// </summary>
        private void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
        {
            if ((options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember) == 0)
            {
                if (!string.IsNullOrEmpty(interfaceName))
                {
                    BuildClassViewTypeName(stringBuilder, interfaceName, options, directTypeAliases);
                    stringBuilder.Append('.');
                }
            }

            stringBuilder.Append(memberName);
        }

        /// <summary>
        /// Matches compiler-generated auto-property backing field names such as
        /// "&lt;Name&gt;k__BackingField" and captures the property name; the pattern is not
        /// anchored, so it can match inside a longer name.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex("<(?<property>\\w+)>k__BackingField");

        /// <summary>
        /// Renders an accessor as its parent member's Class View name followed by the lower-cased
        /// name of its semantic.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor,
                                                ClassViewNameOptions options)
        {
            base.BuildClassViewName(stringBuilder, (DeclarationInfo)accessor.ParentMember, options);
            stringBuilder.Append('.');
            stringBuilder.Append(accessor.Semantic.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Renders a constructor in C# form, repeating the short class name after the type, for
        /// example "Ns.List.List(int)".
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options)
        {
            // The class name is the last part of the type name (i.e "List" in "System.Collections.Generic.List").
            var className = NameUtils.GetShortTypeName(constructor.DeclaringType.FullName);

            this.BuildClassViewName(stringBuilder, constructor.DeclaringType, options);
            stringBuilder.Append('.');
            stringBuilder.Append(className);
            // ForceParenthesis is added so a parameterless constructor still shows "()".
            this.BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis);

        }

        /// <summary>
        /// Indexers (MemberName "Item") are written as ".this" with a bracketed list; other
        /// properties show a parenthesised list only when they have parameters, since
        /// ForceParenthesis is not added.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, property.DeclaringType, options);

            if (property.MemberName == "Item")
            {
                stringBuilder.Append(".this");

                // This option drops the bracket list, leaving the bare ".this".
                if ((options & ClassViewNameOptions.IgnoreParametersOfThisProperty) == 0)
                {
                    this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, brackets);
                }
            }
            else
            {
                stringBuilder.Append('.');
                this.BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
                this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, parenthesis);
            }


        }

        /// <summary>
        /// Renders an event as type, optional interface prefix and member name; events carry no
        /// parameter list.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, @event.DeclaringType, options);
            stringBuilder.Append('.');
            this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
        }

        /// <summary>
        /// Renders a method in C# form; Finalize is shown as the destructor "~ShortTypeName",
        /// reversing the mapping used while visiting.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, method.DeclaringType, options);

            if (method.MemberName == "Finalize")
            {
                stringBuilder.Append(".~");
                stringBuilder.Append(NameUtils.GetShortTypeName(method.DeclaringType.FullName));
            }
            else
            {
                stringBuilder.Append('.');
                var memberName = method.MemberName;

                // AddSpace turns every "," in the member name into ", ", for example "M<A,B>" into
                // "M<A, B>".
                if ((options & ClassViewNameOptions.AddSpace) != 0)
                {
                    memberName = memberName.Replace(",", ", ");
                }

                this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);
            }

            // Methods always get a parameter list, "()" when they take none.
            this.BuildClassViewParameterName(stringBuilder, method.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis);


        }

        /// <summary>
        /// Renders an operator from its semantic using operatorsSemanticToSymbol, whose indexer
        /// throws for a semantic missing from the table. The declaring type is written as its raw
        /// FullName rather than through the type-name builder.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options)
        {
            stringBuilder.Append(@operator.DeclaringType.FullName);
            stringBuilder.Append('.');

            // Conversions print their keyword first, for example "Ns.Money.implicit operator".
            if ((@operator.Semantic & OperatorSemantic.ConversionFlag) != 0)
            {
                stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);
                stringBuilder.Append(" operator");

                if ((options & ClassViewNameOptions.PrintParametersOfOperator) != 0)
                {
                    // With PrintParametersOfOperator the list holds the first parameter type and
                    // then the conversion target, for example "implicit operator (decimal,
                    // Ns.Money)".
                    var parameters = new[] { @operator.GetParameters()[0], @operator.ConversionTypeName };
                    stringBuilder.Append(' ');
                    this.BuildClassViewParameterName(stringBuilder, parameters, options, parenthesis);
                }
                else
                {
                    // Otherwise the target type comes before the parameters, as in "implicit
                    // operator Ns.Money (decimal)"; IgnoreParameters drops both.
                    if ((options & ClassViewNameOptions.IgnoreParameters) == 0)
                    {
                        stringBuilder.Append(' ');
                        this.BuildClassViewTypeName(stringBuilder, @operator.ConversionTypeName, options, directTypeAliases);
                        stringBuilder.Append(' ');
                        this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
                    }
                }
            }
            else
            {
                // Non-conversion operators read "operator +" followed by their parameter list,
                // which is omitted when empty.
                stringBuilder.Append("operator ");
                stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);

                this.BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
            }


        }

        /// <summary>
        /// Type names go through the alias table, so "System.Int32" is passed with its keyword
        /// mapping.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options)
        {
            this.BuildClassViewTypeName(stringBuilder, type.FullName, options, directTypeAliases);
        }

        /// <summary>
        /// Fields are written as type plus member name, except auto-property backing fields, which
        /// show the property name instead.
        /// </summary>
        public override void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, field.DeclaringType, options);

            stringBuilder.Append('.');

            Match propertyBackingField = propertyBackingFieldRegex.Match(field.MemberName);
            if (propertyBackingField.Success)
            {
                // Render the name of the property.
                stringBuilder.Append(propertyBackingField.Groups["property"].Value);
            }
            else
            {
                stringBuilder.Append(field.MemberName);
            }
        }

        /// <summary>
        /// Backing fields matched by the regex are reported as properties so they are displayed
        /// like the property they serve; every other declaration keeps the base class's kind.
        /// </summary>
        public override DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            if (declaration.Kind == DeclarationKind.Field && propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo)declaration).MemberName))
            {
                return DeclarationKind.Property;
            }
            else
            {
                return base.GetDisplayDeclarationKind(declaration);
            }
        }

        #endregion

        #region Find references

        /// <summary>
        /// Finishes a function's key and visits it, then visits each parameter. Appends the
        /// parameter list, the "~ReturnType" suffix for conversions, and strips an empty "()" so a
        /// parameterless method is keyed as "Ns.Foo.Run".
        /// </summary>
        bool VisitCodeFunction(StringBuilder methodName, CodeFunction2 codeFunction, bool isOperator, bool addOperatorSignature, ICodeElementVisitor activator)
        {
            // Spaces after commas are removed before parameters are appended, so "M<A, B>" becomes
            // "M<A,B>".
            methodName.Replace(", ", ",");            
            this.AppendParameters(methodName, codeFunction);
            
            if (addOperatorSignature)
            {
                // For a conversion "Ns.Money.op_Implicit(System.Decimal)" this yields
                // "Ns.Money.op_Implicit(System.Decimal)~Ns.Money".
                methodName.Append("~").Append(codeFunction.GetTypeSafe().AsFullName);
            }
            string simpleMethodName = methodName.ToString();
            // Only a trailing empty list is removed; names with parameters or a "~" suffix keep
            // their form.
            if (simpleMethodName.EndsWith("()"))
            {
                simpleMethodName = simpleMethodName.Substring(0, simpleMethodName.Length - 2);
            }



            if (!activator.VisitCodeElement(simpleMethodName, codeFunction, null, isOperator ? operatorCodeLocator : methodCodeLocator))
            {
                return false;
            }

            // Parameters
            foreach (CodeParameter2 parameter in codeFunction.Parameters.GetSafeEnumerable<CodeParameter2>())
            {
                // Each parameter is keyed as the function key, "@" and its name, for example
                // "Ns.Foo.Run(System.Int32)@count", using the default locator.
                if (!activator.VisitCodeElement(simpleMethodName + "@" + parameter.Name, parameter, null,
                    DefaultCodeLocator))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Visits a property, then its getter, its setter and a hidden entry for an auto-property
        /// backing field. An explicitly implemented property (dotted name) gets no property entry
        /// of its own, but its accessors are still visited per interface.
        /// </summary>
        protected override bool VisitCodeProperty(CodeProperty codeProperty, string parentName, ICodeElementVisitor activator)
        {
            var propertyName = new StringBuilder(parentName);
            var skipProperty = false;
            propertyName.Append(".");
            // TranslatePropertyName writes the name itself when it handles it; when it returns
            // false this method decides between skipping and appending the plain name.
            if (!TranslatePropertyName(propertyName, null, codeProperty.Name))
            {

                if (codeProperty.Name.Contains("."))
                {
                    // C# is a bit strange here, it is possible to explicitly implement the indexer
                    // property, which will oddly not be known via cross referencing.  No need to index
                    // this one, we do not care when indexing "*.Item"

                    skipProperty = true;
                }
                else
                {
                    propertyName.Append(codeProperty.Name);
                }
            }

            if (!skipProperty)
            {
                // Add the parameters to the generated name
                this.AppendParameters(propertyName, codeProperty);

                if (!activator.VisitCodeElement(propertyName.ToString(), codeProperty, null, propertyCodeLocator))
                {
                    return false;
                }
            }

            // The getter key extends parentName with "get_" and its own parameter list; no extra
            // parameter type is added.
            if (!this.VisitPropertyAccessor(codeProperty, codeProperty.Getter, parentName, propertyName.ToString(),
                                            "get_", null, "Getter", activator))
            {
                return false;
            }

            // The property type is needed as the setter's extra parameter; if the code model
            // cannot supply it, the setter is skipped with a trace warning and the walk continues.
            string propertyTypeName;
            try
            {
                propertyTypeName = codeProperty.GetTypeSafe().AsFullName;
            }
            catch (InvalidOperationException e)
            {
                TraceUtility.TraceWarning("Cannot get type of property {0}: {1}", codeProperty.FullName, e.Message);
                propertyTypeName = null;
            }

            if (propertyTypeName != null &&
                !this.VisitPropertyAccessor(codeProperty, codeProperty.Setter, parentName, propertyName.ToString(),
                                            "set_", propertyTypeName, "Setter", activator))
            {
                return false;
            }

            // The hidden entry is named like the compiler-generated field, for example
            // "Ns.Foo.<Name>k__BackingField", and is tied to the property key so that references
            // to the field lead to the property.
            return activator.VisitHiddenCodeElement(
                string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
                propertyName.ToString(), codeProperty, propertyCodeLocator, null,
                "Backing field");
        }

        /// <summary>
        /// Visits one property accessor, returning true when the accessor is absent. The key is
        /// "parent.get_Name(...)" or "parent.set_Name(..., Type)", with additionalParameterType
        /// carrying the setter's value type; explicit implementations are keyed once per matching
        /// interface.
        /// </summary>
        private bool VisitPropertyAccessor(CodeProperty codeProperty, CodeFunction codePropertyFunction,
                                           string parentName, string propertyName, string accessorPrefix,
                                           string additionalParameterType, string semantic, ICodeElementVisitor activator)
        {
            if (codePropertyFunction == null)
            {
                return true;
            }

            var getterName = new StringBuilder(parentName);

            getterName.Append(".");

            // TranslatePropertyName gets the accessor prefix, so an indexer can come out as
            // get_Item or set_Item.
            if (!TranslatePropertyName(getterName, accessorPrefix, codeProperty.Name))
            {
                if (codeProperty.Name.Contains("."))
                {
                    var interfaceList = new List<CodeInterface2>();
                    string interfaceFullName, interfaceMemberName;
                    NameUtils.SplitDottedName(codeProperty.Name, out interfaceFullName, out interfaceMemberName);

                    CodeClass parentCodeClass;
                    
                    // Reading Parent from the code model can throw, so any failure is treated as
                    // having no parent class.
                    try
                    {
                        parentCodeClass = codeProperty.Parent as CodeClass;
                    }
                    catch
                    {
                        parentCodeClass = null;
                    }

                    if (parentCodeClass != null)
                    {
                        this.PopulateInterfaceImplementations(parentCodeClass, interfaceFullName, interfaceList);

                        // The builder is reused across interfaces: each pass truncates back to
                        // "parent." and writes "Interface.get_Member(...)".
                        var getterNamePrefixLength = getterName.Length;

                        foreach (var codeInterface2 in interfaceList)
                        {
                            getterName.Remove(getterNamePrefixLength, getterName.Length - getterNamePrefixLength);

                            getterName.Append(codeInterface2.FullName);
                            getterName.Append('.');
                            getterName.Append(accessorPrefix);
                            getterName.Append(interfaceMemberName);

                            this.AppendParameters(getterName, codePropertyFunction as CodeFunction2, additionalParameterType);

                            if (!activator.VisitCodeElement(getterName.ToString(), codePropertyFunction, semantic, accessorCodeLocator))
                            {
                                return false;
                            }
                        }

                    }
                    else
                    {
                        // Without a parent class no interface can be matched, so nothing is
                        // visited and the method still returns true.
                        TraceUtility.TraceWarning("Cannot get the parent of property '{0}'.", propertyName);
                    }

                    // Explicitly implemented accessors return here, so they never get a hidden
                    // backing-field entry.
                    return true;
                }
                // Plain case: "Ns.Foo." + "get_" + "Name".
                getterName.Append(accessorPrefix);
                getterName.Append(codeProperty.Name);
            }

            // The setter receives the property type as an extra parameter, matching the setter's
            // value argument in its signature.
            this.AppendParameters(getterName, codePropertyFunction as CodeFunction2, additionalParameterType);

            // Visit the accessor
            if (!activator.VisitCodeElement(getterName.ToString(), codePropertyFunction, semantic, accessorCodeLocator))
            {
                return false;
            }

            // Links the compiler-generated backing field to this accessor as well, described as
            // "Backing field getter" or "Backing field setter".
            return activator.VisitHiddenCodeElement(
                string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name), getterName.ToString(),
                codePropertyFunction, accessorCodeLocator, semantic, "Backing field " + semantic.ToLowerInvariant());
        }

        #region ICodeReferenceVisitor Members

        /// <summary>
        /// Locator the base class uses for elements not tied to one of the specialised locators.
        /// </summary>
        public override ICodeLocator CodeLocator
        {
            get { return this.codeLocator; }
        }

        #endregion


        /// <summary>
        /// Visits an event under its own name and under each interface name found for the parent.
        /// For every name it visits the event, then add and remove accessors keyed as
        /// "add_Name(EventType)" and "remove_Name(EventType)"; missing accessors are registered as
        /// hidden elements linked to the event.
        /// </summary>
        protected override bool VisitCodeEvent(CodeEvent codeEvent, string typeName, ICodeElementVisitor activator)
        {
            List<CodeInterface2> interfaceList = new List<CodeInterface2>();
            // The leading null entry stands for the type's own name, so the loop covers the
            // non-interface form first.
            interfaceList.Add(null);
            // An empty interface string is passed, so the interfaces collected here are not
            // narrowed by a written interface name as in the dotted-name cases.
            PopulateInterfaceImplementations(codeEvent.Parent, "", interfaceList);

            foreach (CodeInterface2 interfaceCodeElement in interfaceList)
            {
                // For the null entry the event key is "Ns.Foo.Changed"; for interface Ns.IFoo it
                // is "Ns.Foo.Ns.IFoo.Changed".
                string interfaceFullName = interfaceCodeElement == null
                                               ? ""
                                               : "." + interfaceCodeElement.FullName;

                string eventName = string.Format(@"{0}{1}.{2}", typeName, interfaceFullName, codeEvent.Name);
                // The event's delegate type is the single parameter, for example
                // "Ns.Foo.add_Changed(System.EventHandler)".
                string addAccessorName = string.Format(@"{0}{1}.add_{2}({3})", typeName, interfaceFullName, codeEvent.Name, codeEvent.GetTypeSafe().AsFullName);
                string removeAccessorName = string.Format(@"{0}{1}.remove_{2}({3})", typeName, interfaceFullName, codeEvent.Name, codeEvent.GetTypeSafe().AsFullName);

                activator.VisitCodeElement(eventName, codeEvent, null, DefaultCodeLocator);

                // Events written with explicit add/remove blocks have real accessor elements and
                // use the accessor locator.
                if (codeEvent.Adder != null)
                {
                    if (!activator.VisitCodeElement(addAccessorName, codeEvent.Adder, "AddOn", accessorCodeLocator))
                    {
                        return false;
                    }
                }
                else
                {
                    // Event field has no adder, we have to add a pseudo adder manually.
                    if (!activator.VisitHiddenCodeElement(addAccessorName, eventName, codeEvent, DefaultCodeLocator, "AddOn", "Add semantic"))
                    {
                        return false;
                    }
                }

                if (codeEvent.Remover != null)
                {
                    if (!activator.VisitCodeElement(removeAccessorName, codeEvent.Remover, "RemoveOn", accessorCodeLocator))
                    {
                        return false;
                    }
                }
                else
                {
                    // Event field has no remover, we have to add a pseudo remover manually.
                    if (!activator.VisitHiddenCodeElement(removeAccessorName, eventName, codeEvent, DefaultCodeLocator, "RemoveOn", "Remove semantic"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Fields are keyed as "Type.name" with the default locator and no parameters.
        /// </summary>
        protected override bool VisitCodeVariable(CodeVariable codeVariable, string typeName, ICodeElementVisitor activator)
        {
            string fieldName = typeName + "." + codeVariable.Name;
            return activator.VisitCodeElement(fieldName, codeVariable, null, DefaultCodeLocator);
        }

        /// <summary>
        /// Normalises the written interface name with RemoveSpace and reverseTypeAliases, which
        /// maps keywords such as int back to System.Int32, before the base class searches the
        /// parent's interfaces.
        /// </summary>
        protected void PopulateInterfaceImplementations(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
        {
            var interfaceName = new StringBuilder(128);
            this.BuildClassViewTypeName(interfaceName, interfaceEndString, ClassViewNameOptions.RemoveSpace, reverseTypeAliases);
            PopulateInterfaceImplementationsRecursive(parent, interfaceName.ToString(), interfaceList);
        }

        /// <summary>
        /// Flag values repeat across groups, for example 1 in NF_MOD_ABSTRACT, NF_NAME_MISSING and
        /// NF_UNCHECKED, so a value is only meaningful for the node kind it is read from.
        /// NF_MOD_ACCESSMODIFIERS 120 is 8+16+32+64, the private, protected, internal and public
        /// bits. NF_MOD_MASK 131071 is 2^17−1, covering every bit below NF_MOD_LAST 131072, which
        /// NF_MOD_VAR shares.
        /// </summary>
        [Flags]
        private enum NodeFlags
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
        /// Values run from 0 upward in declaration order without gaps; NONE is 106, one past Yield.
        /// </summary>
        private enum NodeKind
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
