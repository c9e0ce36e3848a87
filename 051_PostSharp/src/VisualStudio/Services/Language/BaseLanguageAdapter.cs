using System;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Model.Code;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Base implementation of the <see cref="ILanguageAdapter"/> interface.
    /// </summary>
    internal abstract class BaseLanguageAdapter : ILanguageAdapter
    {
        /// <summary>
        /// Gets a value indicating whether the language is case-sensitive.
        /// </summary>
        /// <value>
        /// <b>true</b> if the language is case-sensitive, otherwise <b>false</b>.
        /// </value>
        public abstract bool IsCaseSensitive { get; }

        /// <summary>
        /// Visits a <see cref="CodeEvent"/>.
        /// </summary>
        /// <param name="codeEvent">A <see cref="CodeEvent"/>.</param>
        /// <param name="parentName">The name of the parent code container.</param>
        /// <param name="activator">The <see cref="ICodeElementVisitor"/>.</param>
        /// <returns>Return value of the <see cref="ICodeElementVisitor.VisitCodeElement"/>.</returns>
        protected abstract bool VisitCodeEvent(CodeEvent codeEvent, string parentName, ICodeElementVisitor activator);

        /// <summary>
        /// Visits a <see cref="CodeVariable"/>.
        /// </summary>
        /// <param name="codeVariable">A <see cref="CodeVariable"/>.</param>
        /// <param name="parentName">The name of the parent code container.</param>
        /// <param name="activator">The <see cref="ICodeElementVisitor"/>.</param>
        /// <returns>Return value of the <see cref="ICodeElementVisitor.VisitCodeElement"/>.</returns>
        protected abstract bool VisitCodeVariable(CodeVariable codeVariable, string parentName, ICodeElementVisitor activator);
 
        /// <summary>
        /// Visits a <see cref="CodeProperty"/>.
        /// </summary>
        /// <param name="codeProperty">A <see cref="CodeProperty"/>.</param>
        /// <param name="parentName">The name of the parent code container.</param>
        /// <param name="activator">The <see cref="ICodeElementVisitor"/>.</param>
        /// <returns>Return value of the <see cref="ICodeElementVisitor.VisitCodeElement"/>.</returns>
        protected abstract bool VisitCodeProperty(CodeProperty codeProperty, string parentName, ICodeElementVisitor activator);

        /// <summary>
        /// Visits a <see cref="CodeFunction"/>.
        /// </summary>
        /// <param name="codeFunction">A <see cref="CodeFunction"/>.</param>
        /// <param name="parentName">The name of the parent code container.</param>
        /// <param name="activator">The <see cref="ICodeElementVisitor"/>.</param>
        /// <returns>Return value of the <see cref="ICodeElementVisitor.VisitCodeElement"/>.</returns>
        protected abstract bool VisitCodeFunction(CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator);

        /// <summary>
        /// Gets or sets the <see cref="Dictionary&lt;String,String&gt;"/> used to map extended kinds of
        /// <see cref="CodeElement"/>s to the kind understood by the Visual Studio IDE (as returned by the 
        /// <see cref="ICodeParser.GetCodeKind"/> method).
        /// </summary>
        /// <value>
        /// A dictionary that maps extended kinds (language dependent) to the kind understood by the Visual
        /// Studio IDE.
        /// </value>
        protected abstract Dictionary<string, string> ReverseTypeAliases { get; }

        /// <summary>
        /// Gets the 'out' parameter keyword (e.g. from 'ParamKeywordOutName').
        /// </summary>
        /// <value>
        /// The 'out' parameter keyword (e.g. from 'ParamKeywordOutName').
        /// </value>
        protected abstract string ParamKeywordOutName { get; }

        /// <summary>
        /// Gets the 'ref' parameter keyword (e.g. from 'ParamKeywordRefName').
        /// </summary>
        /// <value>
        /// The 'ref' parameter keyword (e.g. from 'ParamKeywordRefName').
        /// </value>
        protected abstract string ParamKeywordRefName { get; }

        /// <summary>
        /// List of pairs of (string, string) used for translating one string style to another. This is
        /// e.g. used by VB to translate get_Width to property Width.
        /// </summary>
        /// <value>List of pairs of (string, string) where the first string is the string type name
        /// to be replaced and the second string is the replacement of the string.</value>
        protected abstract IList<string> PropertyNameTranslations { get; }

        /// <summary>
        /// Array used for efficient searching of the type delimiters in 
        /// <see cref="BuildClassViewTypeName"/>.
        /// </summary>
        private readonly char[] typeNameTokens = new char[] { ',', '<', '>', ' ', '[', ']', '*', '&', '?' };

        /// <summary>
        /// Code locator passed to the visitor for namespaces, delegates and types.
        /// </summary>
        protected static readonly DefaultCodeLocator DefaultCodeLocator = new DefaultCodeLocator(vsCMPart.vsCMPartNavigate);

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseLanguageAdapter"/>.
        /// </summary>
        /// <param name="name">
        /// The programming language that is supported by this adapter. This name can be used to look up
        /// the <see cref="BaseLanguageAdapter"/> object in the
        /// <see cref="LanguageServices.GetLanguageAdapter"/> method.
        /// </param>
        /// <param name="languageGuid"></param>
        /// <param name="libraryGuid"></param>
        protected BaseLanguageAdapter(string name, string languageGuid, Guid libraryGuid)
        {
            this.LibraryGuid = libraryGuid;
            this.LanguageGuid = languageGuid;
            this.LanguageName = name;
        }

        /// <summary>
        /// Gets the GUID of the Object browser library.
        /// </summary>
        public Guid LibraryGuid { get; private set; }

        /// <summary>
        /// Gets the name of the language ("C#", "Visual Basic", etc.)
        /// </summary>
        /// <value>
        /// The name of the language ("C#", "Visual Basic", etc.)
        /// </value>
        public string LanguageName { get; private set; }

        /// <summary>
        /// Gets the GUID of the Object browser language.
        /// </summary>
        public string LanguageGuid { get; private set; }

        /// <summary>
        /// Visits a <see cref="CodeElement"/> and its members recursively.
        /// </summary>
        /// <param name="codeElement">The <see cref="CodeElement"/> to visit.</param>
        /// <param name="visitor">The <see cref="ICodeElementVisitor"/> to call for each code element.</param>
        /// <returns>
        /// <b>false</b> if the method must stop, otherwise <b>true</b>.
        /// </returns>
        public bool VisitCodeElement(CodeElement codeElement, ICodeElementVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException("visitor");

            return VisitCodeElement(codeElement, "", visitor);
        }

        /// <summary>
        /// Locates the declaration of a code element.
        /// </summary>
        /// <param name="codeType">A code element in the same file as the element to locate.</param>
        /// <param name="declaration">The <see cref="DeclarationInfo"/> of the <see cref="CodeElement"/>.</param>
        /// <returns>A range of text covering the declaration signature in the file, or <b>null</b>
        /// the declaration cannot be located in the code.
        /// </returns>
        public TextBufferRange LocateCodeElement(EnvDTE.CodeElement codeType, DeclarationInfo declaration)
        {
            FindCodeElementVisitor finder = new FindCodeElementVisitor(
                declaration.FullName,
                this.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase);

            if (!this.VisitCodeElement(codeType, finder) && finder.CodeLocator != null)
            {
                return finder.CodeLocator.GetCodeLocation(finder.CodeElement);
            }
            else
            {
                return null;
            }
        }

        private bool VisitCodeElement(CodeElement codeElement, string parentName, ICodeElementVisitor activator)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementDelegate:
                    return activator.VisitCodeElement(codeElement.FullName, codeElement, null,
                                                      DefaultCodeLocator);

                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementModule:
                    return this.VisitCodeType((CodeType)codeElement, activator);

                case vsCMElement.vsCMElementNamespace:
                    foreach (CodeElement child in codeElement.Children)
                    {
                        if (!this.VisitCodeElement(child, codeElement.FullName, activator))
                        {
                            return false;
                        }
                    }
                    return true;

                case vsCMElement.vsCMElementEvent:
                    return this.VisitCodeEvent((CodeEvent)codeElement, parentName, activator);

                case vsCMElement.vsCMElementVariable:
                    return this.VisitCodeVariable((CodeVariable)codeElement, parentName, activator);

                case vsCMElement.vsCMElementProperty:
                    return this.VisitCodeProperty((CodeProperty)codeElement, parentName, activator);

                case vsCMElement.vsCMElementFunction:
                    return this.VisitCodeFunction((CodeFunction2)codeElement, parentName, activator);

                case vsCMElement.vsCMElementImportStmt:
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Deeply visits all members of a code type.
        /// </summary>
        /// <param name="codeType">The <see cref="CodeType"/> to visit.</param>
        /// <param name="activator">The <see cref="ICodeElementVisitor"/>.</param>
        /// <returns>
        /// <b>false</b> if the method must stop, otherwise <b>true</b>.
        /// </returns>
        protected bool VisitCodeType(CodeType codeType, ICodeElementVisitor activator)
        {
            string className = codeType.FullName.Replace(", ", ",");

            if (!activator.VisitCodeElement(className, (CodeElement)codeType, null,
                                       DefaultCodeLocator))
            {
                return false;
            }

            try
            {
                foreach (CodeElement codeElement in codeType.Members)
                {
                    if (!this.VisitCodeElement(codeElement, className, activator))
                    {
                        return false;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The operation is unsupported

            }


            return true;
        }

        /// <summary>
        /// Visitor <see cref="ICodeElementVisitor"/> used by 
        /// <see cref="BaseLanguageAdapter.LocateCodeElement"/> in order to locate a specific method.
        /// </summary>
        private class FindCodeElementVisitor : ICodeElementVisitor
        {
            private readonly StringComparison stringComparison;
            private readonly string declarationName;

            public FindCodeElementVisitor(string declarationName, StringComparison stringComparison)
            {
                this.declarationName = declarationName;
                this.stringComparison = stringComparison;
            }

            #region ICodeElementVisitor Members

            public bool VisitCodeElement(string codeElementName, EnvDTE.CodeElement codeElement, string semantic,
                ICodeLocator codeLocator)
            {
                if (String.Equals(codeElementName, this.declarationName, this.stringComparison))
                {
                    this.CodeElement = codeElement;
                    this.CodeLocator = codeLocator;
                    return false;
                }

                return true;
            }
            public bool VisitHiddenCodeElement(string codeElementName, string parentCodeElementName, EnvDTE.CodeElement parentCodeElement,
                ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName)
            {
                return this.VisitCodeElement(codeElementName, parentCodeElement,
                                             semantic, parentCodeLocator);
            }

            #endregion

            public EnvDTE.CodeElement CodeElement { get; private set; }

            public ICodeLocator CodeLocator { get; private set; }

        }

        /// <summary>
        /// Builds the name of a type to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="typeName">The full name of the type being considered.</param>
        /// <param name="options">Options controlling how the type name is built.</param>
        /// <param name="typeAliases">Type aliases that can be applied when building the class view names.</param>
        protected void BuildClassViewTypeName(StringBuilder stringBuilder, string typeName, ClassViewNameOptions options, Dictionary<string, string> typeAliases)
        {
            // Build result with namespaces.
            int pos = 0, tmp = 0;
            while (pos < typeName.Length)
            {
                // Find the position of the next type delimiter.
                pos = typeName.IndexOfAny(this.typeNameTokens, pos);

                char ch;
                if (pos < 0)
                {
                    pos = typeName.Length;
                    ch = (char)0;
                }
                else
                {
                    ch = typeName[pos];
                }

                bool skipIt = false;
                if (ch == ' ' && (options & ClassViewNameOptions.RemoveSpace) != 0)
                    skipIt = true;

                if (!skipIt)
                {
                    // Extract the name up till the type delimiter.
                    string namespaceName = typeName.Substring(tmp, pos - tmp);

                    bool alreadyHandled = false;

                    // 1. Check if name is a type alias.
                    string aliasTypeName;
                    if ((options & ClassViewNameOptions.IgnoreTypeAliases) == 0 && typeAliases.TryGetValue(namespaceName, out aliasTypeName))
                    {
                        stringBuilder.Append(aliasTypeName);
                        alreadyHandled = true;
                    }

                    if (!alreadyHandled)
                    {
                        // 2. Strip the namespace if namespaces must be ignored.
                        if ((options & ClassViewNameOptions.IgnoreNamespaces) != 0)
                        {
                            string nname, cname;
                            NameUtils.SplitDottedName(namespaceName, out nname, out cname);
                            stringBuilder.Append(cname);
                        }
                        else
                        {
                            stringBuilder.Append(namespaceName);
                        }
                    }

                    if (ch == ',' && (options & ClassViewNameOptions.SpaceAfterGenericParameter) != 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    else if (ch != 0)
                    {
                        stringBuilder.Append(ch);
                    }
                }

                pos++;
                tmp = pos;
            }
        }

        /// <summary>
        /// Appends the string "(params list)" to a string builder if the property has a getter that
        /// has parameters.
        /// </summary>
        /// <param name="result">A string builder to which the parameter list should be appended.</param>
        /// <param name="codeProperty">The <see cref="CodeElement"/> representing the property.</param>
        protected void AppendParameters(StringBuilder result, CodeProperty codeProperty)
        {
            if (codeProperty.Getter != null && codeProperty.Getter.Parameters.Count > 0)
            {
                result.Append('(');
                this.AppendParameters(result, codeProperty.Getter.Parameters);
                result.Append(')');
            }
        }

        /// <summary>
        /// Appends the string "(params list)" to a string builder if the function has parameters.
        /// </summary>
        /// <param name="result">A string builder to which the parameter list should be appended.</param>
        /// <param name="codeFunction">The <see cref="CodeFunction2"/>.</param>
        /// <param name="additionalArg">If not <b>null</b>, this additional parameter is added
        /// in the method parameter list. This feature is used for event declarations on
        /// languages that have no "adhoc" specification of additional parameters passed
        /// to event handler.</param>
        protected void AppendParameters(StringBuilder result, CodeFunction2 codeFunction, string additionalArg)
        {
            if (codeFunction.Parameters.Count > 0 || !System.String.IsNullOrEmpty(additionalArg))
            {
                result.Append("(");

                int delta = this.AppendParameters(result, codeFunction.Parameters);

                if (!System.String.IsNullOrEmpty(additionalArg))
                {
                    if (delta > 0)
                        result.Append(", ");

                    result.Append(additionalArg);
                }

                result.Append(")");
            }
        }

        /// <summary>
        /// Appends the string representation of a list of parameters to a string builder.
        /// </summary>
        /// <param name="result">A string builder to which the parameter list should be appended.</param>
        /// <param name="codeParameters">The list of <see cref="CodeParameter2"/>.</param>
        /// <returns>The number of arguments appended.</returns>
        private int AppendParameters(StringBuilder result, CodeElements codeParameters)
        {
            int count = 0;

            if (codeParameters != null && codeParameters.Count > 0)
            {
                foreach (CodeParameter2 codeElement in codeParameters)
                {
                    if (count > 0)
                        result.Append(", ");

                    switch (codeElement.ParameterKind)
                    {
                        case vsCMParameterKind.vsCMParameterKindOut:
                            result.Append(this.ParamKeywordOutName + " ");
                            break;
                        case vsCMParameterKind.vsCMParameterKindRef:
                            result.Append(this.ParamKeywordRefName + " ");
                            break;
                    }

                    if (string.IsNullOrEmpty(codeElement.Type.AsFullName))
                    {
                        // Unknown code type, e.g. generics in Visual Basic
                        this.BuildClassViewTypeName(result, codeElement.Type.AsString, ClassViewNameOptions.None, this.ReverseTypeAliases);
                    }
                    else
                    {
                        result.Append(codeElement.Type.AsFullName);
                    }

                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Populates a list of interfaces (<see cref="CodeInterface2"/> objects) that the parent code element
        /// inherits.
        /// </summary>
        /// <param name="parent">The parent <see cref="CodeElement"/> or a <see cref="CodeElement"/> which
        /// <see cref="CodeInterface2.Bases"/> or <see cref="CodeClass2.ImplementedInterfaces"/>
        /// must be enumerated. In the latter cases, the function recursively calls itself for each
        /// <see cref="CodeInterface2"/> which is found.</param>
        /// <param name="interfaceEndString">The suffix of the interface full name (generally the namespace) for 
        /// which we want to retrieve all interfaces.</param>
        /// <param name="interfaceList">The <see cref="List{CodeInterface2}"/> list to which the result is added.</param>
        protected static void PopulateInterfaceImplementationsRecursive(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
        {
            CodeElements interfaces = null;

            if (parent is CodeClass2)
                interfaces = (parent as CodeClass2).ImplementedInterfaces;
            else if (parent is CodeStruct2)
                interfaces = (parent as CodeStruct2).ImplementedInterfaces;
            else if (parent is CodeInterface2)
                interfaces = (parent as CodeInterface2).Bases;

            if (interfaces != null && interfaces.Count > 0)
            {
                foreach (object obj in interfaces)
                {
                    if (obj is CodeInterface2)
                    {
                        CodeInterface2 codeInterface = obj as CodeInterface2;

                        if (codeInterface.FullName.EndsWith(interfaceEndString))
                            interfaceList.Add(codeInterface);

                        PopulateInterfaceImplementationsRecursive(codeInterface, interfaceEndString, interfaceList);
                    }
                }
            }
        }

        /// <summary>
        /// Translate the name looking it up in the appropriate translation table. This is used to e.g.
        /// translate get_Width to property Width in VB.
        /// </summary>
        /// <param name="name">Name to be translated.</param>
        /// <param name="nameTranslator">List of pairs of names, the first is the string to replaced
        /// while the second is its replacement, this followed by another pairs of strings and so on.</param>
        /// <param name="applied">Returns <see langword="true"/> if the translation was applied, otherwise returns <see langword="false"/>.</param>
        /// <returns>Returns the new name translated, if no translation was applied it will return the passed <paramref name="name"/>.</returns>
        private static string TranslateName(string name, IList<string> nameTranslator, out bool applied)
        {
            if (nameTranslator == null || nameTranslator.Count == 0)
            {
                applied = false;
                return name;
            }

            for (int i = 0; i < nameTranslator.Count; ++i, ++i)
            {
                if (name == nameTranslator[i])
                {
                    applied = true;
                    return nameTranslator[i + 1];
                }
            }

            applied = false;
            return name;
        }


        /// <summary>
        /// Translate a given property name to an appropriate representation in Class View.
        /// </summary>
        /// <param name="result">A string builder to which the result of this method should be appended.</param>
        /// <param name="prefix">A prefix added to the translated name, if the name was translated. This allows
        /// to build results like "Width" in VB.</param>
        /// <param name="name">Name of the property prior to translation.</param>
        /// <returns>True if the property name was translated, False if the method did nothing.</returns>
        protected bool TranslatePropertyName(StringBuilder result, string prefix, string name)
        {
            // Try to translate get_X and set_X methods to properties (ex. get_Width to property Width).
            bool applied;
            string realName = TranslateName(name, this.PropertyNameTranslations, out applied);
            if (applied)
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    result.Append(prefix);
                }
                result.Append(realName);
            }
            return applied;
        }

        /// <summary>
        /// Returns the string used for the Class View control.
        /// </summary>
        /// <param name="declaration">A declaration for which the string should be built.</param>
        /// <param name="options">Options controlling how the string is built.</param>
        /// <returns>The string used for the Class View control.</returns>
        public string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options)
        {
            StringBuilder result = new StringBuilder(128);

            this.BuildClassViewName(result, declaration, options);

            return result.ToString();
        }

        /// <summary>
        /// Returns the declaration kind that shall be displayed by Class View for a given declaration.
        /// </summary>
        /// <param name="declaration">A code declaration.</param>
        /// <returns>The declaration kind that shall be displayed by Class View for a given declaration.</returns>
        public virtual DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            return declaration.Kind;
        }

        /// <summary>
        /// Builds a string that can be displayed to the user as the representation of a declaration.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="declaration">A code declaration.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public void BuildClassViewName(StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options)
        {
            switch (declaration.Kind)
            {
                case DeclarationKind.Accessor:
                    this.BuildClassViewName(stringBuilder, (AccessorDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Constructor:
                    this.BuildClassViewName(stringBuilder, (ConstructorDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Property:
                    this.BuildClassViewName(stringBuilder, (PropertyDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Event:
                    this.BuildClassViewName(stringBuilder, (EventDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Method:
                    this.BuildClassViewName(stringBuilder, (MethodDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Type:
                    this.BuildClassViewName(stringBuilder, (TypeDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Field:
                    this.BuildClassViewName(stringBuilder, (FieldDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Parameter:
                    ParameterDeclarationInfo pdeclaration = (ParameterDeclarationInfo)declaration;
                    this.BuildClassViewName(stringBuilder, pdeclaration.ParentMethod, options);
                    stringBuilder.Append('.');
                    stringBuilder.Append(pdeclaration.ParameterName);
                    break;

                case DeclarationKind.Operator:
                    this.BuildClassViewName(stringBuilder, (OperatorDeclarationInfo)declaration, options);
                    break;

                default:
                    stringBuilder.Append(declaration.FullName);
                    break;
            }
        }

        /// <summary>
        /// Builds the name of an accessor to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="accessor">A object representing an accessor of a <see cref="CodeProperty2"/>
        /// or <see cref="CodeEvent"/>.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of a constructor to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="constructor">A object representing a constructor.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of a property to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="property">A object representing a property.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of an event to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="property">A object representing an event.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo property, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of a method to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="method">A object representing a method.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of an operator to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="operator">A object representing an operator declaration.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of a type to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="type">A object representing a type declaration.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options);

        /// <summary>
        /// Builds the name of a field to be shown in the Class View window.
        /// </summary>
        /// <param name="stringBuilder">A string builder to which the name should be appended.</param>
        /// <param name="field">A object representing a field declaration.</param>
        /// <param name="options">Options controlling how the name is built.</param>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options);
    }
}
