/*
 * Maps C# elements from Visual Studio's EnvDTE code model to dotted, parameter-qualified names,
 * and formats declarations back into C#-style Class View text. The Visit* overrides build a name
 * for each function, property, accessor, event, field and parameter. They pass that name, with a
 * code locator, to an ICodeElementVisitor, and a false from the visitor stops the walk and is
 * returned up the chain. Static tables, built once in the type initializer, translate between
 * operator symbols and OperatorSemantic values and between framework type names and C# keyword
 * aliases. The BuildClassViewName overloads go the other way, formatting DeclarationInfo objects
 * under ClassViewNameOptions flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Model.Code;
using EnvDTE;
using EnvDTE80;
using IServiceProvider = System.IServiceProvider;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{

    /// <summary>
    /// C# language adapter.
    /// </summary>
    internal class CSharpLanguageAdapter : BaseLanguageAdapter
    {
        /// <summary>
        /// Handed to the base class through PropertyNameTranslations. The constructor fills it with
        /// "this" and "Item", the C# and metadata names of an indexer.
        /// </summary>
        private readonly IList<string> nameTranslations;
        /// <summary>
        /// One parser instance, shared by all four locators that the constructor creates.
        /// </summary>
        private readonly BaseCodeParser parser = new CSharpCodeParser();

        /// <summary>
        /// Locator for constructors, destructors, ordinary methods and non-conversion operators,
        /// chosen in the private VisitCodeFunction when addOperatorSignature is false.
        /// </summary>
        private readonly MethodCodeLocator methodCodeLocator;
        /// <summary>
        /// Locator for properties and for the hidden backing-field elements registered for them.
        /// </summary>
        private readonly PropertyCodeLocator propertyCodeLocator;
        /// <summary>
        /// Locator used only for implicit and explicit conversion operators, the only case where
        /// addOperatorSignature is true.
        /// </summary>
        private readonly OperatorCodeLocator operatorCodeLocator;
        /// <summary>
        /// Locator for get/set accessors and for explicit event add/remove accessors.
        /// </summary>
        private readonly AccessorCodeLocator accessorCodeLocator;
        /// <summary>
        /// Matches auto-property backing field names such as "&lt;Count&gt;k__BackingField" and
        /// captures "Count" in the group "property". The pattern is not anchored, so it also
        /// matches a name that merely contains this shape.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex(@"<(?<property>\w+)>k__BackingField");

        /// <summary>
        /// Symbol to semantic for operators without UnaryFlag. The static constructor fills it, and
        /// GetBinaryOperatorName reads it.
        /// </summary>
        private static readonly Dictionary<string, OperatorSemantic> binaryOperatorsSymbolToSemantic;
        /// <summary>
        /// Symbol to semantic for operators with UnaryFlag. The static constructor fills it, and
        /// GetUnaryOperatorName reads it.
        /// </summary>
        private static readonly Dictionary<string, OperatorSemantic> unaryOperatorsSymbolToSemantic;

        /// <summary>
        /// Single source of operator text. It is used directly when formatting operators and
        /// inverted into the two symbol maps. Several symbols repeat: "+" and "-" serve both the
        /// binary and unary forms, "&amp;" serves BitwiseAnd and AddressOf, and "*" serves Multiply
        /// and PointerDereference. Implicit and Explicit map to their keywords instead of a symbol.
        /// </summary>
        private static readonly Dictionary<OperatorSemantic, string> operatorsSemanticToSymbol = new Dictionary<OperatorSemantic, string>
                                                                               {
                                                                                   {OperatorSemantic.Addition, "+"},
                                                                                   {OperatorSemantic.Subtraction, "-"},
                                                                                   {OperatorSemantic.Multiply, "*"},
                                                                                   {OperatorSemantic.Division, "/"},
                                                                                   {OperatorSemantic.Modulus, "%"},
                                                                                   {OperatorSemantic.ExclusiveOr, "^"},
                                                                                   {OperatorSemantic.BitwiseAnd, "&"},
                                                                                   {OperatorSemantic.BitwiseOr, "|"},
                                                                                   {OperatorSemantic.LogicalAnd, "&&"},
                                                                                   {OperatorSemantic.LogicalOr, "||"},
                                                                                   {OperatorSemantic.Assign, "="},
                                                                                   {OperatorSemantic.LeftShift, "<<"},
                                                                                   {OperatorSemantic.RightShift, ">>"},
                                                                                   {OperatorSemantic.Equality, "=="},
                                                                                   {OperatorSemantic.GreaterThan, ">"},
                                                                                   {OperatorSemantic.LessThan, "<"},
                                                                                   {OperatorSemantic.Inequality, "!="},
                                                                                   {OperatorSemantic.GreaterThanOrEqual, ">="},
                                                                                   {OperatorSemantic.LessThanOrEqual, "<="},
                                                                                   {OperatorSemantic.MemberSelection, "."},
                                                                                   {OperatorSemantic.RightShiftAssignment, ">>="},
                                                                                   {OperatorSemantic.MultiplicationAssignment, "*="},
                                                                                   {OperatorSemantic.PointerToMemberSelection, "->"},
                                                                                   {OperatorSemantic.SubtractionAssignment, "-="},
                                                                                   {OperatorSemantic.ExclusiveOrAssignment, "^="},
                                                                                   {OperatorSemantic.LeftShiftAssignment, "<<="},
                                                                                   {OperatorSemantic.ModulusAssignment, "%="},
                                                                                   {OperatorSemantic.AdditionAssignment, "+="},
                                                                                   {OperatorSemantic.BitwiseAndAssignment, "&="},
                                                                                   {OperatorSemantic.BitwiseOrAssignment, "|="},
                                                                                   {OperatorSemantic.Comma, ","},
                                                                                   {OperatorSemantic.DivisionAssignment, "/="},
                                                                                   {OperatorSemantic.Decrement, "--"},
                                                                                   {OperatorSemantic.Increment, "++"},
                                                                                   {OperatorSemantic.UnaryNegation, "-"},
                                                                                   {OperatorSemantic.UnaryPlus, "+"},
                                                                                   {OperatorSemantic.LogicalNot, "!"},
                                                                                   {OperatorSemantic.True, "true"},
                                                                                   {OperatorSemantic.False, "false"},
                                                                                   {OperatorSemantic.AddressOf, "&"},
                                                                                   {OperatorSemantic.OnesComplement, "~"},
                                                                                   {OperatorSemantic.PointerDereference, "*"},
                                                                                   {OperatorSemantic.Implicit, "implicit"},
                                                                                   {OperatorSemantic.Explicit, "explicit"}
                                                                               };

        /// <summary>
        /// Framework full names mapped to their C# keywords. Every formatting path passes this
        /// table to BuildClassViewTypeName. The values are distinct, so it can be inverted without
        /// collisions.
        /// </summary>
        private static readonly Dictionary<string, string> directTypeAliases =
            new Dictionary<string, string>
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
                    {"System.String", "string"}
                };

        /// <summary>
        /// Keyword to framework name, the inverse of directTypeAliases. It is built in the static
        /// constructor and read through ReverseTypeAliases and PopulateInterfaceImplementations.
        /// </summary>
        private static readonly Dictionary<string, string> reverseTypeAliases;

        /// <summary>
        /// Static field initializers run before this body, so operatorsSemanticToSymbol and
        /// directTypeAliases are already filled when it reads them.
        /// </summary>
        static CSharpLanguageAdapter()
        {
            // The full table size is an upper bound for each half, so neither map has to grow.
            binaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);
            unaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);

            foreach (var binaryOperatorPair in operatorsSemanticToSymbol)
            {
                // Dictionary.Add throws on a duplicate key, and several symbols occur twice in the
                // table, so one map could not hold them all and the type initializer would fail.
                // Within each map a symbol must stay unique. For example, "-" with two parameters
                // is resolved in the binary map and with one parameter in the unary map.
                if ((binaryOperatorPair.Key & OperatorSemantic.UnaryFlag) != 0)
                {
                    unaryOperatorsSymbolToSemantic.Add(binaryOperatorPair.Value, binaryOperatorPair.Key);
                }
                else
                {
                    binaryOperatorsSymbolToSemantic.Add(binaryOperatorPair.Value, binaryOperatorPair.Key);
                }
            }

            reverseTypeAliases = new Dictionary<string, string>(directTypeAliases.Count);
            foreach (var pair in directTypeAliases)
            {
                // The alias values are all different, so no key repeats here.
                reverseTypeAliases.Add(pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// The four locators are built over the same parser field. The language name and both
        /// identifiers are passed to the base class unchanged.
        /// </summary>
        public CSharpLanguageAdapter(IServiceProvider site)
            : base("C#", "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4", new Guid("58f1bad0-2288-45b9-ac3a-d56398f7781d"))
        {
            this.nameTranslations = new List<string> { "this", "Item" };

            this.methodCodeLocator = new MethodCodeLocator(this.parser);
            this.operatorCodeLocator = new OperatorCodeLocator(this.parser);
            this.accessorCodeLocator = new AccessorCodeLocator(this.parser);
            this.propertyCodeLocator = new PropertyCodeLocator(this.parser);
        }

        /// <summary>
        /// Returns the static map, shared by every instance.
        /// </summary>
        protected override Dictionary<string, string> ReverseTypeAliases
        {
            get { return reverseTypeAliases; }
        }


        /// <summary>
        /// C# identifiers that differ only in case are distinct.
        /// </summary>
        public override bool IsCaseSensitive
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a function's name according to its kind, then lets the private overload add
        /// parameters and register it. Constructors become "Parent..ctor", or "Parent..cctor" when
        /// static. Destructors become "Parent.Finalize" and operators "Parent.op_&lt;Semantic&gt;".
        /// An explicit interface implementation gets one name per matching interface, and every
        /// other function uses its FullName. Returns false as soon as the visitor does.
        /// </summary>
        protected override bool VisitCodeFunction(CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator)
        {
            var methodNameBuilder = new StringBuilder();
            // Set only for implicit and explicit conversions. It makes the private overload append
            // "~" and the return type, and choose operatorCodeLocator.
            var operatorSignatureMarker = false;

            switch (codeFunction.FunctionKind)
            {
                case vsCMFunction.vsCMFunctionConstructor:
                    {
                        methodNameBuilder.Append(parentName);
                        // For example, a parent "Ns.C" yields "Ns.C..cctor" for a static
                        // constructor and "Ns.C..ctor" otherwise.
                        if (codeFunction.IsShared)
                            methodNameBuilder.Append("..cctor");
                        else
                            methodNameBuilder.Append("..ctor");
                        break;
                    }
                case vsCMFunction.vsCMFunctionDestructor:
                    {
                        methodNameBuilder.Append(parentName);
                        methodNameBuilder.Append(".Finalize");
                        break;
                    }
                case vsCMFunction.vsCMFunctionOperator:
                    {
                        methodNameBuilder.Append(parentName);
                        methodNameBuilder.Append(".op_");

                        var operatorCodeFunctionName = codeFunction.Name;
                        // "implicit operator ..." does not start with "operator", so conversions
                        // fall through to the later branches. A name that matches none of the
                        // three branches leaves the builder at "Parent.op_".
                        if (operatorCodeFunctionName.StartsWith("operator"))
                        {
                            // "operator" is eight characters long, so "operator +" becomes "+"
                            // after Substring(8).Trim().
                            var signature = codeFunction.Name.Substring(8).Trim();
                            string operatorName;
                            // The parameter count picks the map. "operator -" with two parameters
                            // gives Subtraction, so "Ns.C.op_Subtraction"; with one parameter it
                            // goes to the unary map. Any other count gives "??". A symbol missing
                            // from the chosen map throws KeyNotFoundException.
                            if (codeFunction.Parameters.Count == 2)
                                // binary operator
                                operatorName = GetBinaryOperatorName(signature);
                            else if (codeFunction.Parameters.Count == 1)
                                // unary operator
                                operatorName = GetUnaryOperatorName(signature);
                            else
                                operatorName = "??";

                            methodNameBuilder.Append(operatorName);
                        }
                        else if (operatorCodeFunctionName.StartsWith("implicit operator"))
                        {
                            // Produces "Ns.C.op_Implicit". The target type is appended later after
                            // "~", so conversions from the same source to different targets still
                            // get distinct names.
                            methodNameBuilder.Append("Implicit");
                            operatorSignatureMarker = true;
                        }
                        else if (operatorCodeFunctionName.StartsWith("explicit operator"))
                        {
                            methodNameBuilder.Append("Explicit");
                            operatorSignatureMarker = true;
                        }
                        
                        break;
                    }
                default:
                    {
                        // A dotted function name, such as "IDisposable.Dispose", marks an explicit
                        // interface implementation.
                        bool funcDotNamedAfterInterface = codeFunction.Name.Contains(".");
                        if (funcDotNamedAfterInterface) //Method which is implemented from interface
                        {
                            string fullInterfaceName;
                            string methodNameWOInterface;
                            // Starts over from "Parent." because the interface part must be
                            // replaced with each matching interface's full name.
                            methodNameBuilder = new StringBuilder(parentName);
                            methodNameBuilder.Append(".");
                            var interfaceEndName = codeFunction.Name;
                            // Splits the dotted name into fullInterfaceName and
                            // methodNameWOInterface.
                            NameUtils.SplitDottedName(interfaceEndName, out fullInterfaceName, out methodNameWOInterface);

                            // Remembers the length of the "Parent." prefix so each iteration can
                            // cut the builder back to it.
                            int methodNameBuilderLengthCopy = methodNameBuilder.Length;
                            List<EnvDTE80.CodeInterface2> interfaceList = new List<CodeInterface2>();
                            // Collects the interfaces that match the written name; see
                            // PopulateInterfaceImplementations.
                            this.PopulateInterfaceImplementations(codeFunction.Parent, fullInterfaceName, interfaceList);

                            foreach (EnvDTE80.CodeInterface2 foundInterface in interfaceList)
                            {
                                // Removes the interface, method and parameter text that the
                                // previous iteration and the private overload appended.
                                methodNameBuilder.Remove(methodNameBuilderLengthCopy,
                                                         methodNameBuilder.Length - methodNameBuilderLengthCopy);
                                methodNameBuilder.Append(foundInterface.FullName);
                                methodNameBuilder.Append('.');
                                methodNameBuilder.Append(methodNameWOInterface);
                                // Each matching interface is registered under its own name, for
                                // example "Ns.C.System.IDisposable.Dispose", with no operator
                                // signature.
                                if (!VisitCodeFunction(methodNameBuilder, codeFunction, false, activator))
                                {
                                    return false;
                                }
                            }
                            // Also returns true when no interface matched, in which case nothing
                            // was visited.
                            return true;
                        }

                        // All other functions use the code model's full name as the base.
                        methodNameBuilder = new StringBuilder(codeFunction.FullName);

                        break;
                    }                    
            }

            return VisitCodeFunction(methodNameBuilder, codeFunction, operatorSignatureMarker, activator);
        }


        private static string GetBinaryOperatorName(string signature)
        {
            // Returns the enum member's name, for example "Addition" for "+". An unknown symbol
            // throws KeyNotFoundException.
            return binaryOperatorsSymbolToSemantic[signature].ToString();
        }

        private static string GetUnaryOperatorName(string signature)
        {
            return unaryOperatorsSymbolToSemantic[signature].ToString();
        }

        /// <summary>
        /// C# keyword for out parameters, returned to the base class.
        /// </summary>
        protected override string ParamKeywordOutName
        {
            get { return "out"; }
        }

        /// <summary>
        /// C# keyword for ref parameters, returned to the base class.
        /// </summary>
        protected override string ParamKeywordRefName
        {
            get { return "ref"; }
        }




        protected override IList<string> PropertyNameTranslations
        {
            get { return this.nameTranslations; }
        }

        /// <summary>
        /// Delimiter pairs for BuildClassViewParameterName: parentheses for methods, constructors
        /// and operators, brackets for indexers.
        /// </summary>
        private readonly static char[] parenthesis = { '(', ')' };
        private readonly static char[] brackets = { '[', ']' };

        /// <summary>
        /// Writes "(T1, T2)" with each type formatted through directTypeAliases. Because &amp;&amp;
        /// binds tighter than ||, nothing is written when parameters is null, when IgnoreParameters
        /// is set, or when the list is empty and ForceParenthesis is unset. An empty list with
        /// ForceParenthesis gives "()". The char[] parameter hides the static field of the same
        /// name.
        /// </summary>
        private void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
        {
            if (parameters == null || parameters.Length == 0 && (options & ClassViewNameOptions.ForceParenthesis) == 0 ||
                (options & ClassViewNameOptions.IgnoreParameters) != 0)
                return;

            stringBuilder.Append(parenthesis[0]);
            for (int i = 0; i < parameters.Length; i++)
            {
                // Puts ", " between parameters, never before the first.
                if (i > 0)
                    stringBuilder.Append(", ");

                BuildClassViewTypeName(stringBuilder, parameters[i], options, directTypeAliases);
            }
            stringBuilder.Append(parenthesis[1]);
        }

        private void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
        {
            // Adds an interface prefix, as in "System.IDisposable.Dispose", unless
            // IgnoreDeclaringTypeOfMember is set or no interface name exists.
            if ((options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember) == 0 && !string.IsNullOrEmpty(interfaceName))
            {
                BuildClassViewTypeName(stringBuilder, interfaceName, options, directTypeAliases);
                stringBuilder.Append('.');
            }
            stringBuilder.Append(memberName);
        }

        /// <summary>
        /// Adds to a string builder the definition of an accessor (prop.get etc.).
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="accessor">Accessor.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options)
        {
            // Formats the owning property or event through the base DeclarationInfo overload, then
            // appends "." and the lower-cased name of the accessor's semantic.
            base.BuildClassViewName(stringBuilder, (DeclarationInfo)accessor.ParentMember, options);
            stringBuilder.Append('.');
            stringBuilder.Append(accessor.Semantic.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Adds to a string builder the definition of a constructor (ctor).
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="constructor">Constructor.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options)
        {
            // The declaring type's short name serves as the constructor's displayed name, giving
            // for example "Ns.C.C(int)".
            var shortTypeName = NameUtils.GetShortTypeName(constructor.DeclaringType.FullName);

            BuildClassViewName(stringBuilder, constructor.DeclaringType, options);
            stringBuilder.Append('.');
            stringBuilder.Append(shortTypeName);
            // ForceParenthesis ensures a parameterless constructor still shows "()".
            BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, CSharpLanguageAdapter.parenthesis);

        }

        /// <summary>
        /// Adds to a string builder the definition of a property.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="property">Property.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
        {
            BuildClassViewName(stringBuilder, property.DeclaringType, options);

            // Any property named "Item" is shown in indexer form, ".this[int]". The brackets are
            // dropped when IgnoreParametersOfThisProperty is set.
            if (property.MemberName == "Item")
            {
                stringBuilder.Append(".this");
                if ((options & ClassViewNameOptions.IgnoreParametersOfThisProperty) == 0)
                {
                    BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, CSharpLanguageAdapter.brackets);
                }
            }
            else
            {
                stringBuilder.Append('.');
                BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
                // ForceParenthesis is not added, so a property without parameters gets no
                // parentheses.
                BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, CSharpLanguageAdapter.parenthesis);
            }
        }

        /// <summary>
        /// Adds to a string builder the definition of an event.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="event">Event.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options)
        {
            BuildClassViewName(stringBuilder, @event.DeclaringType, options);
            stringBuilder.Append('.');
            this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
        }

        /// <summary>
        /// Adds to a string builder the definition of a method.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="method">Method.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, method.DeclaringType, options);

            // Finalize is shown as a destructor, for example "Ns.C.~C", using the type's short
            // name.
            if (method.MemberName == "Finalize")
            {
                stringBuilder.Append(".~");
                stringBuilder.Append(NameUtils.GetShortTypeName(method.DeclaringType.FullName));
            }
            else
            {
                stringBuilder.Append('.');

                var memberName = method.MemberName;
                // AddSpace widens commas inside the member name, for example "M<A,B>" becomes
                // "M<A, B>".
                if ((options & ClassViewNameOptions.AddSpace) != 0)
                    memberName = memberName.Replace(",", ", ");

                this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);
            }


            // Runs for both branches with ForceParenthesis, so a destructor renders as ".~C()" and
            // a parameterless method as ".M()".
            this.BuildClassViewParameterName(stringBuilder, method.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, CSharpLanguageAdapter.parenthesis);
        }

        /// <summary>
        /// Adds to a string builder the definition of an operator.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="operator">Operator.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options)
        {
            // The declaring type's FullName is written as is, without BuildClassViewName, so
            // options and aliasing are not applied to it.
            stringBuilder.Append(@operator.DeclaringType.FullName);
            stringBuilder.Append('.');
            // ConversionFlag marks implicit and explicit operators. Their text comes from the
            // keyword entries of operatorsSemanticToSymbol.
            if ((@operator.Semantic & OperatorSemantic.ConversionFlag) != 0)
            {
                // The operator is a cast.
                stringBuilder.Append(CSharpLanguageAdapter.operatorsSemanticToSymbol[@operator.Semantic]);
                stringBuilder.Append(" operator");

                if ((options & ClassViewNameOptions.PrintParametersOfOperator) != 0)
                {
                    // With PrintParametersOfOperator the source and target appear together, for
                    // example "Ns.C.implicit operator (Ns.C, int)". The source is the first
                    // parameter and the target is ConversionTypeName.
                    var parameters = new[] {@operator.GetParameters()[0], @operator.ConversionTypeName};
                    stringBuilder.Append(' ');
                    BuildClassViewParameterName(stringBuilder, parameters, options, CSharpLanguageAdapter.parenthesis);
                }
                else if ((options & ClassViewNameOptions.IgnoreParameters) == 0)
                {
                    // Otherwise the target type comes first, as in "Ns.C.implicit operator int
                    // (Ns.C)". With IgnoreParameters only "Ns.C.implicit operator" remains.
                    stringBuilder.Append(' ');
                    BuildClassViewTypeName(stringBuilder, @operator.ConversionTypeName, options, CSharpLanguageAdapter.directTypeAliases);
                    stringBuilder.Append(' ');
                    BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
                }
            }
            else
            {
                // The operator is not a cast
                stringBuilder.Append("operator ");
                // For example "Ns.C.operator +(Ns.C, Ns.C)". A semantic missing from the table
                // throws KeyNotFoundException.
                stringBuilder.Append(CSharpLanguageAdapter.operatorsSemanticToSymbol[@operator.Semantic]);
                BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
            }
            
        }

        /// <summary>
        /// Adds to a string builder the definition of a type.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="type">Type.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options)
        {
            BuildClassViewTypeName(stringBuilder, type.FullName, options, directTypeAliases);
        }

        /// <summary>
        /// Adds to a string builder the definition of a field.
        /// </summary>
        /// <param name="stringBuilder">Dump.</param>
        /// <param name="field">Field.</param>
        /// <param name="options">Options.</param>
        public override void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, field.DeclaringType, options);
            stringBuilder.Append('.');

            // An auto-property backing field such as "<Count>k__BackingField" is shown under its
            // property's name, "Ns.C.Count". Any other field keeps its member name.
            Match match =  CSharpLanguageAdapter.propertyBackingFieldRegex.Match(field.MemberName);
            if (match.Success)
            {
                stringBuilder.Append(match.Groups["property"].Value);
            }
            else
            {
                stringBuilder.Append(field.MemberName);  
            }             
        }

        /// <summary>
        /// Returns the "super" kind of a declaration, i.e. used to display a declaration where a method would otherwise appear (e.g. auto-property backing field are converted to properties).
        /// </summary>
        public override DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            // Kind is checked first, so the cast runs only on field declarations. Backing fields
            // are reclassified as properties, and everything else defers to the base.
            if (declaration.Kind == DeclarationKind.Field && CSharpLanguageAdapter.propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo)declaration).MemberName))
                return DeclarationKind.Property;
            else
                return base.GetDisplayDeclarationKind(declaration);
        }

        /// <summary>
        /// Completes a name from the public overload, then registers the function and each of its
        /// parameters with the visitor. Returns false when any visit does.
        /// </summary>
        private bool VisitCodeFunction(StringBuilder methodName, CodeFunction2 codeFunction, bool addOperatorSignature, ICodeElementVisitor activator)
        {
            // Collapses ", " to "," in the text built so far, before the parameters are appended.
            methodName.Replace(", ", ",");
            // Appends the parameter list through the base class. Null means no extra parameter
            // type.
            this.AppendParameters(methodName, codeFunction, null);
            if (addOperatorSignature)
                methodName.Append("~").Append(codeFunction.Type.AsFullName);

            string methodNameString = methodName.ToString();
            // Drops a trailing empty parameter list, so a parameterless "Ns.C.M()" is registered
            // as "Ns.C.M". A conversion name ends with its return type, so it keeps its
            // parentheses.
            if (methodNameString.EndsWith("()"))
            {
                methodNameString = methodNameString.Substring(0, methodNameString.Length - 2);
            }

            // Register methods.
 
            if (!activator.VisitCodeElement(methodNameString, (CodeElement)codeFunction, null, addOperatorSignature ? (ICodeLocator)this.operatorCodeLocator : (ICodeLocator)this.methodCodeLocator))
            {
                // When the visitor rejects the function, its parameters are not visited.
                return false;
            }

            // Register parameters.
            foreach (CodeParameter2 codeParameter in codeFunction.Parameters)
            {
                // Each parameter is registered as the function name, "@", and the parameter name,
                // for example "Ns.C.M(System.Int32)@count", using the default locator.
                if (!activator.VisitCodeElement(methodNameString + "@" + codeParameter.Name, (CodeElement)codeParameter, null, BaseLanguageAdapter.DefaultCodeLocator))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers a property, then its getter and setter, then a hidden backing-field element
        /// that points at the property. Stops at the first false from the visitor.
        /// </summary>
        protected override bool VisitCodeProperty(CodeProperty codeProperty, string parentName, ICodeElementVisitor activator)
        {
            var stringBuilder = new StringBuilder(parentName);
            var isPropertyNamedAfterInterface = false;

            stringBuilder.Append(".");

            // TranslatePropertyName gets no prefix here. When it returns false, this method
            // handles the name itself.
            if (!this.TranslatePropertyName(stringBuilder, null, codeProperty.Name))
            {
                if (codeProperty.Name.Contains(".")) //Property which is implemented from interface
                {
                    // For an explicit interface property, the property itself is not registered
                    // here. VisitPropertyAccessor registers only its accessors, once per
                    // interface.
                    isPropertyNamedAfterInterface = true; 
                }
                else
                    stringBuilder.Append(codeProperty.Name);
            }

            if (!isPropertyNamedAfterInterface)
            {
                // Appends any indexer parameters before registering the property with
                // propertyCodeLocator.
                AppendParameters(stringBuilder, codeProperty);
                if (!activator.VisitCodeElement(stringBuilder.ToString(), (CodeElement)codeProperty, null, this.propertyCodeLocator))
                    return false;
            }

            // The getter is named with "get_" and no extra parameter type.
            if (!this.VisitPropertyAccessor(codeProperty, codeProperty.Getter, parentName, stringBuilder.ToString(), "get_", null, "Getter", activator))
                return false;

            // The setter is named with "set_" and receives the property type as an extra
            // parameter, for the implicit value argument.
            if (!this.VisitPropertyAccessor(codeProperty, codeProperty.Setter, parentName, stringBuilder.ToString(), "set_", codeProperty.Type.AsFullName, "Setter", activator))
                return false;

            // Registers "Parent.<Name>k__BackingField" as hidden, linked to the property's name.
            // Every property that gets this far registers it, auto-implemented or not.
            if (!activator.VisitHiddenCodeElement(
                string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
                stringBuilder.ToString(),
                (CodeElement)codeProperty,
                this.propertyCodeLocator,
                null,
                "Backing field"))
                return false;

            return true;
        }

        /// <summary>
        /// Registers one accessor, and then a hidden backing-field element that points at it.
        /// Explicit interface accessors get one name per matching interface and no backing-field
        /// element.
        /// </summary>
        private bool VisitPropertyAccessor(CodeProperty codeProperty, CodeFunction codePropertyFunction, string parentName, string propertyName, string accessorPrefix, string additionalParameterType, string semantic, ICodeElementVisitor activator)
        {
            // A missing accessor, on a read-only or write-only property, leaves nothing to visit.
            if (codePropertyFunction == null)
                return true;

            var stringBuilder = new StringBuilder(parentName);
            stringBuilder.Append(".");

            if (!this.TranslatePropertyName(stringBuilder, accessorPrefix, codeProperty.Name))
            {
                if (codeProperty.Name.Contains(".")) //Method which is implemented from interface
                {
                    string fullInterfaceName;

                    List<CodeInterface2> interfaceList = new List<CodeInterface2>();
                    string accessorWOInterface;
                    NameUtils.SplitDottedName(codeProperty.Name, out fullInterfaceName, out accessorWOInterface);
                    EnvDTE.CodeClass parent;
                    // Reading Parent can throw. The exception is treated as a null parent, which
                    // skips the accessor with a trace warning.
                    try
                    {
                        parent = codeProperty.Parent; //could throw exception
                    }
                    catch
                    {
                        parent = null;
                    }
                    if (parent != null)
                    {
                        PopulateInterfaceImplementations(parent, fullInterfaceName, interfaceList);

                        // Remembers the "Parent." prefix length so each interface's name starts
                        // from the same point.
                        int curPropertyLengthCopy = stringBuilder.Length;

                        foreach (CodeInterface2 foundInterface in interfaceList)
                        {
                            // Removes the interface, accessor and parameter text appended for the
                            // previous interface.
                            stringBuilder.Remove(curPropertyLengthCopy, stringBuilder.Length - curPropertyLengthCopy);
                            stringBuilder.Append(foundInterface.FullName);
                            stringBuilder.Append('.');
                            stringBuilder.Append(accessorPrefix);
                            stringBuilder.Append(accessorWOInterface);
                            // Builds names such as "Ns.C.IFace.get_Name" followed by the
                            // accessor's parameters, plus the setter's extra type.
                            AppendParameters(stringBuilder, codePropertyFunction as EnvDTE80.CodeFunction2, additionalParameterType);
                            if (!activator.VisitCodeElement(stringBuilder.ToString(), (CodeElement)codePropertyFunction, semantic,
                                                            this.accessorCodeLocator))
                                
                                return false;
                        }
                    }
                    else
                        Trace.TraceWarning("Cannot get the parent of property '{0}'.", propertyName);

                    // The interface path returns here, so it never registers the hidden
                    // backing-field element below.
                    return true; //no need to do more
                }
                else
                {
                    // A plain accessor name, such as "Ns.C.get_Count".
                    stringBuilder.Append(accessorPrefix);
                    stringBuilder.Append(codeProperty.Name);
                }
            }

            AppendParameters(stringBuilder, codePropertyFunction as EnvDTE80.CodeFunction2, additionalParameterType);
            if (!activator.VisitCodeElement(stringBuilder.ToString(), (CodeElement)codePropertyFunction, semantic, this.accessorCodeLocator))
                return false;

            // Links "Parent.<Name>k__BackingField" to the accessor's name with its semantic,
            // described for example as "Backing field getter".
            if (!activator.VisitHiddenCodeElement(
                String.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
                stringBuilder.ToString(),
                (CodeElement)codePropertyFunction,
                this.accessorCodeLocator,
                semantic,
                "Backing field " + semantic.ToLowerInvariant()))
                return false;

            return true;
        }


        /// <summary>
        /// The list starts with null, so the event is first registered under the type alone, as in
        /// "Ns.C.Changed". Each interface found with an empty end string adds another set with
        /// ".IFace" inserted after the type name.
        /// </summary>
        protected override bool VisitCodeEvent(CodeEvent codeEvent, string typeName, ICodeElementVisitor activator)
        {
            List<EnvDTE80.CodeInterface2> interfaceList = new List<CodeInterface2>();
            interfaceList.Add(null);
            this.PopulateInterfaceImplementations(codeEvent.Parent, "", interfaceList);
            foreach (EnvDTE80.CodeInterface2 foundInterface in interfaceList)
            {
                string interfaceName = (foundInterface == null) ? "" : ("." + foundInterface.FullName);
                string eventName =
                    String.Format(
                        "{0}{1}.{2}", 
                        typeName, interfaceName, codeEvent.Name);
                // For example "Ns.C.add_Changed(System.EventHandler)". The remover uses the same
                // shape with "remove_".
                string adderName =
                    String.Format(
                        "{0}{1}.add_{2}({3})",
                        typeName, interfaceName, codeEvent.Name, codeEvent.Type.AsFullName);
                string removerName =
                    String.Format(
                        "{0}{1}.remove_{2}({3})",
                        typeName, interfaceName, codeEvent.Name, codeEvent.Type.AsFullName);

                activator.VisitCodeElement(eventName, (CodeElement)codeEvent, null, BaseLanguageAdapter.DefaultCodeLocator);

                // An explicit adder is registered with the accessor locator. When Adder is null, a
                // hidden element for the add semantic points at the event itself. The remover
                // below follows the same pattern.
                if (codeEvent.Adder != null)
                {
                    if (!activator.VisitCodeElement(adderName, (CodeElement)codeEvent.Adder, "AddOn", this.accessorCodeLocator))
                        return false;
                }
                else if (!activator.VisitHiddenCodeElement(adderName, eventName, (CodeElement)codeEvent, BaseLanguageAdapter.DefaultCodeLocator, "AddOn", "Add semantic"))
                    return false;

                if ( codeEvent.Remover != null)
                {
                    if (!activator.VisitCodeElement(removerName, (CodeElement)codeEvent.Remover, "RemoveOn", this.accessorCodeLocator))
                        return false;
                }
                else if (!activator.VisitHiddenCodeElement(removerName, eventName, (CodeElement)codeEvent, BaseLanguageAdapter.DefaultCodeLocator, "RemoveOn", "Remove semantic"))
                    return false;
            }
            return true;
        }

        protected override bool VisitCodeVariable(CodeVariable codeVariable, string typeName, ICodeElementVisitor activator)
        {
            // Fields are registered as "Type.Name" with the default locator.
            var variableName = typeName + "." + codeVariable.Name;
            return activator.VisitCodeElement(variableName, (CodeElement)codeVariable, null, BaseLanguageAdapter.DefaultCodeLocator);

        }

        /// <summary>
        /// Formats the interface name as written in source through reverseTypeAliases with
        /// RemoveSpace, then searches parent recursively and adds matches to interfaceList. The
        /// capacity of 128 is only the builder's starting size.
        /// </summary>
        protected void PopulateInterfaceImplementations(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
        {
            var sb = new StringBuilder(128);
            this.BuildClassViewTypeName(sb, interfaceEndString, ClassViewNameOptions.RemoveSpace, reverseTypeAliases);
            BaseLanguageAdapter.PopulateInterfaceImplementationsRecursive(parent, sb.ToString(), interfaceList);
        }
    }
}
