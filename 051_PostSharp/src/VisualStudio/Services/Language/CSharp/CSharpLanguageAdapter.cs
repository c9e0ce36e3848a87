/*
 * Adapts the Visual Studio code model for C#. It turns functions, properties, events and fields
 * into the member names the rest of the program matches against, and builds the display names
 * shown for declarations. The Visit methods form each name, append parameters through base helpers
 * and pass every element to an ICodeElementVisitor, stopping as soon as that visitor returns
 * false. Explicit interface members are expanded into one name per matching implemented interface.
 * Static tables map operator semantics to C# symbols and System type names to C# keywords, and the
 * static constructor builds the reverse lookups. All code locators share a single CSharpCodeParser
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{

  internal class CSharpLanguageAdapter : BaseLanguageAdapter
  {
    /// <summary>
    /// Matches the compiler-generated backing field of an auto-property. For
    /// "&lt;Count&gt;k__BackingField" the property group is "Count".
    /// </summary>
    static readonly Regex propertyBackingFieldRegex = new Regex(@"<(?<property>\w+)>k__BackingField");
    /// <summary>
    /// Handed to the base class through PropertyNameTranslations, for use when translating property
    /// names.
    /// </summary>
    readonly IList<string> nameTranslations;
    readonly BaseCodeParser parser = new CSharpCodeParser();
    readonly MethodCodeLocator methodCodeLocator;
    readonly PropertyCodeLocator propertyCodeLocator;
    readonly OperatorCodeLocator operatorCodeLocator;
    readonly AccessorCodeLocator accessorCodeLocator;

    /// <summary>
    /// The site argument is not used in this constructor. The base receives the language name and
    /// two identifiers, and each locator is built on the same parser instance.
    /// </summary>
    public CSharpLanguageAdapter( IServiceProvider site )
      : base("C#", "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4", new Guid( "58f1bad0-2288-45b9-ac3a-d56398f7781d" ) )
    {
      this.nameTranslations = new List<string>() { "this", "Item" };
      this.methodCodeLocator = new MethodCodeLocator(this.parser);
      this.operatorCodeLocator = new OperatorCodeLocator(this.parser);
      this.accessorCodeLocator = new AccessorCodeLocator(this.parser);
      this.propertyCodeLocator = new PropertyCodeLocator(this.parser);
    }

    /// <summary>
    /// Used directly for display, and reversed in the static constructor for parsing operator
    /// names. A symbol such as "-" or "*" appears twice: once for a binary semantic and once for a
    /// unary one.
    /// </summary>
    static readonly Dictionary<OperatorSemantic, string> operatorsSemanticToSymbol = new Dictionary<OperatorSemantic, string>()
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
      };

    /// <summary>
    /// Built from operatorsSemanticToSymbol in the static constructor, split by
    /// OperatorSemantic.UnaryFlag.
    /// </summary>
    static readonly Dictionary<string, OperatorSemantic> binaryOperatorsSymbolToSemantic;
    static readonly Dictionary<string, OperatorSemantic> unaryOperatorsSymbolToSemantic;

    /// <summary>
    /// Maps full System type names to C# keywords. It is passed to BuildClassViewTypeName when
    /// display names are built.
    /// </summary>
    static readonly Dictionary<string, string> directTypeAliases = new Dictionary<string, string>()
      {
        { "System.SByte", "sbyte"},
        { "System.Byte", "byte"},
        { "System.Int16", "short"},
        { "System.UInt16", "ushort"},
        { "System.Char", "char"},
        { "System.Int32", "int"},
        { "System.UInt32", "uint"},
        { "System.Int64", "long"},
        { "System.UInt64", "ulong"},
        { "System.Single", "float"},
        { "System.Double", "double"},
        { "System.Decimal", "decimal"},
        { "System.Boolean", "bool"},
        { "System.Object", "object"},
        { "System.String", "string"}
      };

    /// <summary>
    /// Maps keywords back to full names. It is used to normalize interface names written in source
    /// before they are searched for.
    /// </summary>
    static readonly Dictionary<string, string> reverseTypeAliases;

    static readonly char[] parenthesis = new char[] { '(', ')' };
    static readonly char[] brackets = new char[] { '[', ']' };

    /// <summary>
    /// Entries are split between the two reverse tables by UnaryFlag, so one symbol can appear once
    /// per group. If two entries in the same group shared a symbol, Dictionary.Add would throw and
    /// type initialization would fail. reverseTypeAliases is filled the same way and needs every
    /// keyword in directTypeAliases to be distinct.
    /// </summary>
    static CSharpLanguageAdapter()
    {
      binaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);
      unaryOperatorsSymbolToSemantic = new Dictionary<string, OperatorSemantic>(operatorsSemanticToSymbol.Count);
      foreach (KeyValuePair<OperatorSemantic, string> pair in operatorsSemanticToSymbol)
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


      reverseTypeAliases = new Dictionary<string, string>(directTypeAliases.Count);
      foreach (KeyValuePair<string, string> pair in directTypeAliases)
      {
        reverseTypeAliases.Add(pair.Value, pair.Key);
      }
    }



    protected override Dictionary<string, string> ReverseTypeAliases
    {
      get { return reverseTypeAliases; }
    }

    public override bool IsCaseSensitive
    {
      get { return true; }
    }

    /// <summary>
    /// Forms the member name for a function and hands it to the second VisitCodeFunction overload.
    /// Constructors become parent + "..ctor", or "..cctor" when static; destructors become parent +
    /// ".Finalize". Operators become parent + ".op_" + a semantic name, and ordinary methods use
    /// FullName. isOperator is set only for conversion operators, so that the return type is
    /// appended later.
    /// </summary>
    protected override bool VisitCodeFunction(CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator)
    {
      bool isOperator = false;
      StringBuilder name;

      switch (codeFunction.FunctionKind)
      {
        case vsCMFunction.vsCMFunctionConstructor:
          name = new StringBuilder(parentName);
          if (codeFunction.IsShared)
            name.Append("..cctor");
          else
            name.Append("..ctor");
          break;

        case vsCMFunction.vsCMFunctionDestructor:
          name = new StringBuilder(parentName);
          name.Append(".Finalize");
          break;

        case vsCMFunction.vsCMFunctionOperator:
          name = new StringBuilder(parentName);
          name.Append(".op_");
          string nameWithoutKeyword = codeFunction.Name;
          // "implicit operator" and "explicit operator" do not start with "operator", so they fall
          // through to the branches below. A name matching none of the three branches leaves just
          // parent + ".op_".
          if (nameWithoutKeyword.StartsWith("operator"))
          {
            // Drops the 8 characters of "operator" and trims spaces, so "operator +" yields "+".
            string signature = codeFunction.Name.Substring(8).Trim();

            string methodName;
            // The same symbol maps to different semantics depending on the parameter count. With
            // two parameters "-" is looked up among binary operators, with one among unary ones.
            // Any other count gives "??".
            if (codeFunction.Parameters.Count == 2)
              methodName = GetBinaryOperatorName(signature);
            else if (codeFunction.Parameters.Count == 1)
              methodName = GetUnaryOperatorName(signature);
            else
              methodName = "??";

            name.Append(methodName);

          }
          else if (nameWithoutKeyword.StartsWith("implicit operator"))
          {
            name.Append("Implicit");
            isOperator = true;
          }
          else if (nameWithoutKeyword.StartsWith("explicit operator"))
          {
            name.Append("Explicit");
            isOperator = true;
          }

          break;

        default:
          // Handle explicit interface implementations
          if (codeFunction.Name.Contains("."))
          {
            name = new StringBuilder(parentName);
            name.Append(".");

            string interfaceEndString, methodNameWithoutType;
            NameUtils.SplitDottedName(codeFunction.Name, out interfaceEndString, out methodNameWithoutType);

            // Everything after offset is removed on each pass, so each interface's name replaces
            // the previous one on the same parent + "." prefix.
            int offset = name.Length;

            List<CodeInterface2> interfaceList = new List<CodeInterface2>();
            PopulateInterfaceImplementations(codeFunction.Parent, interfaceEndString, interfaceList);

            foreach (CodeInterface2 implementedInterface in interfaceList)
            {
              name.Remove(offset, name.Length - offset);
              name.Append(implementedInterface.FullName);
              name.Append( '.');
              name.Append( methodNameWithoutType );
              if (!VisitCodeFunction(name, codeFunction, false, activator)) return false;
            }
            // Returns true without visiting anything when no interface matches.
            return true;
          }
          else
          {
            name = new StringBuilder(codeFunction.FullName);
          }
          break;
      }

      return VisitCodeFunction(name, codeFunction, isOperator, activator);


    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for a symbol missing from the table. The result is
    /// the enum member's name, so "+" gives "Addition".
    /// </summary>
    private static string GetBinaryOperatorName(string signature)
    {
      return binaryOperatorsSymbolToSemantic[signature].ToString();
    }

    private static string GetUnaryOperatorName(string signature)
    {
      return unaryOperatorsSymbolToSemantic[signature].ToString();
    }

    protected override string ParamKeywordOutName
    {
      get { return "out"; }
    }

    protected override string ParamKeywordRefName
    {
      get { return "ref"; }
    }

    protected override IList<string> PropertyNameTranslations
    {
      get { return this.nameTranslations; }
    }


    /// <summary>
    /// Writes nothing when parameters is null, when IgnoreParameters is set, or when the list is
    /// empty and ForceParenthesis is not set. Otherwise it writes the opening character, the type
    /// names separated by ", " and the closing character. For example, two parameters in brackets
    /// give "[A, B]" around the rendered types.
    /// </summary>
    void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
    {
      // && binds tighter than ||, so ForceParenthesis only overrides the empty-list case, never a
      // null list or IgnoreParameters.
      if (parameters == null || (parameters.Length == 0 && (options & ClassViewNameOptions.ForceParenthesis) == 0 || (options & ClassViewNameOptions.IgnoreParameters) != 0))
        return;


      stringBuilder.Append(parenthesis[0]);

      for (int i = 0; i < parameters.Length; i++)
      {
        if (i > 0) stringBuilder.Append(", ");
        this.BuildClassViewTypeName(stringBuilder, parameters[i], options, directTypeAliases);
      }

      stringBuilder.Append(parenthesis[1]);
    }

    /// <summary>
    /// Writes the interface name before the member when one is given and
    /// IgnoreDeclaringTypeOfMember is not set, as in "IFoo.Bar".
    /// </summary>
    void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
    {
      if ((options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember) == 0 && !string.IsNullOrEmpty(interfaceName))
      {
        
        BuildClassViewTypeName(stringBuilder, interfaceName, options, directTypeAliases);
        stringBuilder.Append('.');
        
      }

      stringBuilder.Append(memberName);
    }


    /// <summary>
    /// Appends the lowercased name of the accessor semantic to the parent member's display name.
    /// </summary>
    public override void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options)
    {
      base.BuildClassViewName(stringBuilder, accessor.ParentMember, options);
      stringBuilder.Append('.');
      stringBuilder.Append(accessor.Semantic.ToString().ToLowerInvariant());

    }


    /// <summary>
    /// Renders a constructor as type + "." + short type name. ForceParenthesis is added, so a
    /// parameterless constructor still ends with "()".
    /// </summary>
    public override void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options)
    {
      string shortTypeName = NameUtils.GetShortTypeName(constructor.DeclaringType.FullName);

      this.BuildClassViewName(stringBuilder, constructor.DeclaringType, options);
      stringBuilder.Append('.');
      stringBuilder.Append(shortTypeName);
      this.BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis);
    }

    public override void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
    {

      this.BuildClassViewName(stringBuilder, property.DeclaringType, options);

      // The indexer, named "Item", is shown as "this" with its parameters in square brackets.
      // Other properties get parentheses only when they have parameters.
      if (property.MemberName == "Item")
      {
        stringBuilder.Append(".this");

        if ((options & ClassViewNameOptions.IgnoreParametersOfThisProperty) == 0)
          this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, brackets);
      }
      else
      {
        stringBuilder.Append('.');
        this.BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
        this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, parenthesis);
      }


    }

    public override void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options)
    {
      BuildClassViewName(stringBuilder, @event.DeclaringType, options);
      stringBuilder.Append('.');
      this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
    }

    public override void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
    {
      BuildClassViewName(stringBuilder, method.DeclaringType, options);

      // A finalizer is shown in destructor form, "~" + short type name. Parentheses are still
      // forced below.
      if (method.MemberName == "Finalize")
      {
        // Print destructor.
        stringBuilder.Append(".~");
        stringBuilder.Append(NameUtils.GetShortTypeName(method.DeclaringType.FullName));
      }
      else
      {
        stringBuilder.Append('.');
        string memberName = method.MemberName;
        
        // With AddSpace, each comma in the member name becomes ", ", the separator used in
        // parameter lists.
        if ((options & ClassViewNameOptions.AddSpace) != 0 )
          memberName = memberName.Replace(",", ", ");

        this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);
      }

      this.BuildClassViewParameterName(stringBuilder, method.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, parenthesis);
    }


    /// <summary>
    /// The declaring type's FullName is written as it is, without going through
    /// BuildClassViewTypeName. Indexing operatorsSemanticToSymbol throws if the semantic is not in
    /// the table.
    /// </summary>
    public override void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options)
    {
      stringBuilder.Append(@operator.DeclaringType.FullName);
      stringBuilder.Append('.');

      // Conversion operators are shown as "implicit operator" or "explicit operator". With
      // PrintParametersOfOperator they are followed by "(source, target)", built from the first
      // parameter and the conversion type. Otherwise, unless IgnoreParameters is set, they are
      // followed by the target type and then the parameter list.
      if ((@operator.Semantic & OperatorSemantic.ConversionFlag) != 0)
      {
        stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);
        stringBuilder.Append(" operator");

        if ((options & ClassViewNameOptions.PrintParametersOfOperator) != 0)
        {
          string[] parameters = new string[] { @operator.GetParameters()[0], @operator.ConversionTypeName };
          stringBuilder.Append(' ');
          BuildClassViewParameterName(stringBuilder, parameters, options, parenthesis);
        }
        else if ((options & ClassViewNameOptions.IgnoreParameters) == 0)
        {
          stringBuilder.Append(' ');
          BuildClassViewTypeName(stringBuilder, @operator.ConversionTypeName, options, directTypeAliases);
          stringBuilder.Append(' ');
          BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
        }
      }
      else
      {
        stringBuilder.Append("operator ");
        stringBuilder.Append(operatorsSemanticToSymbol[@operator.Semantic]);
        BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, parenthesis);
      }

    }

    public override void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options)
    {
      BuildClassViewTypeName(stringBuilder, type.FullName, options, directTypeAliases);
    }

    public override void BuildClassViewName(System.Text.StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
    {
      BuildClassViewName(stringBuilder, field.DeclaringType, options);
      stringBuilder.Append('.');
      // Shows an auto-property backing field under its property's name, so
      // "<Count>k__BackingField" displays as "Count".
      Match match = propertyBackingFieldRegex.Match(field.MemberName);
      if (match.Success)
      {
        stringBuilder.Append(match.Groups["property"].Value);
      }
      else
      {
        stringBuilder.Append(field.MemberName);
      }

    }

    public override DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
    {
      // Backing fields are reported as properties, matching the name given to them in the field
      // overload above.
      if (declaration.Kind == DeclarationKind.Field && propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo)declaration).MemberName))
        return DeclarationKind.Property;

      return base.GetDisplayDeclarationKind(declaration);
    }

    /// <summary>
    /// Finishes a function's name and visits the function, then each of its parameters. ", " is
    /// collapsed to "," before AppendParameters runs. Conversion operators get "~" + return type,
    /// since two of them can differ only in what they return. A trailing "()" is removed, so a
    /// parameterless method is named without parentheses.
    /// </summary>
    bool VisitCodeFunction(StringBuilder methodName, CodeFunction2 codeFunction, bool addOperatorSignature, ICodeElementVisitor activator)
    {
      methodName.Replace(", ", ",");
      AppendParameters(methodName, codeFunction, null);
      if (addOperatorSignature)
        methodName.Append("~").Append(codeFunction.Type.AsFullName);
      string strMethodName = methodName.ToString();
      if (strMethodName.EndsWith("()"))
        strMethodName = strMethodName.Substring(0, strMethodName.Length - 2);

      // Operators go to operatorCodeLocator and all other functions to methodCodeLocator. A false
      // from the visitor stops the whole walk.
      if (!activator.VisitCodeElement(strMethodName, codeFunction, null, addOperatorSignature ? this.operatorCodeLocator : this.methodCodeLocator)) return false;

      foreach (CodeParameter2 parameter in codeFunction.Parameters)
      {
        // Parameters are named as method name + "@" + parameter name.
        if (!activator.VisitCodeElement(strMethodName + "@" + parameter.Name, parameter, null, DefaultCodeLocator)) return false;
      }

      return true;

    }

    /// <summary>
    /// Visits the property itself, then its getter and setter, then a hidden element for its
    /// backing field. An explicit interface property is not visited itself, because its name has no
    /// single form. Its accessors are still expanded per interface in VisitPropertyAccessor.
    /// </summary>
    protected override bool VisitCodeProperty(CodeProperty codeProperty, string parentName, ICodeElementVisitor activator)
    {

      StringBuilder propertyName = new StringBuilder(parentName);
      bool explicitInterface = false;

      propertyName.Append(".");
      // The base translation runs first. The dotted-name check and the plain name are used only
      // when it returns false.
      if (!TranslatePropertyName(propertyName, null, codeProperty.Name))
      {
        if (codeProperty.Name.Contains("."))
        {
          explicitInterface = true;
        }
        else
        {
          propertyName.Append(codeProperty.Name);
        }

      }


      if (!explicitInterface)
      {
        AppendParameters(propertyName, codeProperty);
        if (!activator.VisitCodeElement(propertyName.ToString(), codeProperty, null, propertyCodeLocator)) return false;
      }

      if (!VisitPropertyAccessor(codeProperty, codeProperty.Getter, parentName, propertyName.ToString(), "get_", null, "Getter", activator)) return false;
      // The setter receives the property type as an extra parameter type, so its name carries the
      // value argument, as in set_Name(T).
      if (!VisitPropertyAccessor(codeProperty, codeProperty.Setter, parentName, propertyName.ToString(), "set_", codeProperty.Type.AsFullName, "Setter", activator)) return false;
      // The hidden element is named parent + ".<Name>k__BackingField" and tied to the property's
      // own name.
      if (!activator.VisitHiddenCodeElement(
        string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
        propertyName.ToString(), codeProperty, propertyCodeLocator, null, "Backing field")) return false;

      return true;
    }



    /// <summary>
    /// A null accessor is skipped and counts as success. Otherwise the accessor is named parent +
    /// "." + prefix + property name + parameters and visited with accessorCodeLocator, together
    /// with a hidden backing-field element tied to that accessor.
    /// </summary>
    bool VisitPropertyAccessor(CodeProperty codeProperty, CodeFunction codePropertyFunction, string parentName, string propertyName,
      string accessorPrefix, string additionalParameterType, string semantic, ICodeElementVisitor activator)
    {
      if (codePropertyFunction == null)
        return true;

      StringBuilder methodName = new StringBuilder(parentName);

      methodName.Append(".");
      if (!TranslatePropertyName(methodName, accessorPrefix, codeProperty.Name))
      {
        if (codeProperty.Name.Contains("."))
        {
          List<CodeInterface2> interfaceList = new List<CodeInterface2>();

          string interfaceEndString, methodNameWithoutType;

          NameUtils.SplitDottedName(codeProperty.Name, out interfaceEndString, out methodNameWithoutType);


          CodeClass declaringType;
          // Reading Parent through the code model can throw. In that case no declaring class is
          // found and no interface-qualified accessor names are produced.
          try
          {
            declaringType = codeProperty.Parent as CodeClass;
          }
          catch
          {
            declaringType = null;
          }

          if (declaringType != null)
          {
            PopulateInterfaceImplementations(declaringType, interfaceEndString, interfaceList);
            int offset = methodName.Length;
            foreach (CodeInterface2 implementedInterface in interfaceList)
            {
              methodName.Remove(offset, methodName.Length - offset);
              methodName.Append(implementedInterface.FullName);
              methodName.Append('.');
              methodName.Append(accessorPrefix);
              methodName.Append(methodNameWithoutType);
              AppendParameters(methodName, codePropertyFunction as CodeFunction2, additionalParameterType);
              if (!activator.VisitCodeElement(methodName.ToString(), codePropertyFunction, semantic, accessorCodeLocator)) return false;
            }


          }

          // Explicit interface accessors return here, so no hidden backing-field element is
          // visited for them.
          return true;
        }
        else
        {
          methodName.Append(accessorPrefix);
          methodName.Append(codeProperty.Name);
        }
      }

      AppendParameters(methodName, codePropertyFunction as CodeFunction2, additionalParameterType);

      if (!activator.VisitCodeElement(methodName.ToString(), codePropertyFunction, semantic, accessorCodeLocator)) return false;
      if (!activator.VisitHiddenCodeElement(string.Format("{0}.<{1}>k__BackingField", parentName, codeProperty.Name),
        methodName.ToString(), codePropertyFunction, accessorCodeLocator, semantic, "Backing field " + semantic.ToLowerInvariant())) return false;


      return true;
    }


    /// <summary>
    /// The list starts with a null entry, which stands for the event's own name without an
    /// interface. Each implemented interface then adds a qualified copy. For each entry the event,
    /// its add_ and its remove_ names are visited. For type "Ns.C" and event "Changed" of type
    /// "System.EventHandler", the null entry gives "Ns.C.Changed" and
    /// "Ns.C.add_Changed(System.EventHandler)".
    /// </summary>
    protected override bool VisitCodeEvent(CodeEvent codeEvent, string typeName, ICodeElementVisitor activator)
    {
      List<CodeInterface2> interfaces = new List<CodeInterface2>();
      interfaces.Add(null);
      PopulateInterfaceImplementations(codeEvent.Parent, "", interfaces);

      foreach (CodeInterface2 intface in interfaces)
      {
        string interfaceSuffix = intface == null ? "" : "." + intface.FullName;
        string eventName = string.Format("{0}{1}.{2}", typeName, interfaceSuffix, codeEvent.Name);
        string addName = string.Format("{0}{1}.add_{2}({3})", typeName, interfaceSuffix, codeEvent.Name, codeEvent.Type.AsFullName);
        string removeName = string.Format("{0}{1}.remove_{2}({3})", typeName, interfaceSuffix, codeEvent.Name, codeEvent.Type.AsFullName);


        // The result of visiting the event itself is not checked, unlike the add and remove visits
        // below.
        activator.VisitCodeElement(eventName, codeEvent, null, DefaultCodeLocator);

        // When the event declares no adder, a hidden "AddOn" element stands in for it, tied to the
        // event name. The remover is handled the same way.
        if (codeEvent.Adder != null)
        {
          if (!activator.VisitCodeElement(addName, codeEvent.Adder, "AddOn", accessorCodeLocator)) return false;
        }
        else
        {
          if (!activator.VisitHiddenCodeElement(addName, eventName, codeEvent, DefaultCodeLocator, "AddOn", "Add semantic")) return false;
        }

        if (codeEvent.Remover != null)
        {
          if (!activator.VisitCodeElement(removeName, codeEvent.Remover, "RemoveOn", accessorCodeLocator)) return false;
        }
        else
        {
          if (!activator.VisitHiddenCodeElement(removeName, eventName, codeEvent, DefaultCodeLocator, "RemoveOn", "Remove semantic")) return false;
        }

      }
      return true;
    }

    protected override bool VisitCodeVariable(CodeVariable codeVariable, string typeName, ICodeElementVisitor activator)
    {
      string variableName = typeName + "." + codeVariable.Name;
      return activator.VisitCodeElement(variableName, codeVariable, null, DefaultCodeLocator);
    }

    /// <summary>
    /// Before the recursive search, the interface name from source is rebuilt with spaces removed
    /// and with reverseTypeAliases, the keyword-to-System-name table.
    /// </summary>
    protected void PopulateInterfaceImplementations(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
    {
      StringBuilder endString = new StringBuilder(128);
      BuildClassViewTypeName(endString, interfaceEndString, ClassViewNameOptions.RemoveSpace, reverseTypeAliases);
      PopulateInterfaceImplementationsRecursive(parent, endString.ToString(), interfaceList);
    }
  }
}
