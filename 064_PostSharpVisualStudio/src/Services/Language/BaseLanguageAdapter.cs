/*
 * Adapts the Visual Studio code model (EnvDTE) to the declaration model for one language, in both
 * directions. Going in, a recursive walk dispatches each CodeElement by kind. Namespaces and types
 * recurse into their children and members, delegates go straight to the visitor, and events,
 * variables, properties and functions go to abstract hooks that derived adapters supply; any
 * visitor result of false stops the walk. LocateCodeElement runs that walk with a private visitor
 * that matches a declaration's full name, then asks the matched element's locator for a text
 * range. Going out, BuildClassViewName dispatches a DeclarationInfo by kind to abstract per-kind
 * builders, and the protected helpers here render type names, parameter lists, interface lists and
 * property-name translations for those builders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;
using StringComparison=System.StringComparison;

namespace PostSharp.VisualStudio.Services.Language
{
    

    /// <summary>
    /// Base implementation of <see cref="ILanguageAdapter"/>.
    /// </summary>
    internal abstract class BaseLanguageAdapter : ILanguageAdapter
    {
        /// <summary>
        /// One locator shared by all adapter instances, used for delegates and types visited in
        /// this class, locating an element by its vsCMPartNavigate part.
        /// </summary>
        protected static readonly DefaultCodeLocator DefaultCodeLocator = new DefaultCodeLocator(vsCMPart.vsCMPartNavigate);

        /// <summary>
        /// Only stores the identifiers; the language-specific behaviour comes from the abstract
        /// members a derived adapter overrides.
        /// </summary>
        protected BaseLanguageAdapter( string name, string languageGuid, Guid libraryGuid )
        {
            this.LibraryGuid = libraryGuid;
            this.LanguageGuid = languageGuid;
            this.LanguageName = name;
        }

        public Guid LibraryGuid { get; private set; }
        public string LanguageName { get; private set; }
        public string LanguageGuid { get; private set; }

        public bool VisitCodeElement(CodeElement codeElement, ICodeElementVisitor visitor)
        {
            if (visitor == null) throw new ArgumentNullException("visitor");
            // The walk starts with an empty parent name; namespaces and types replace it with
            // their own full names for the elements below them.
            return this.VisitCodeElement(codeElement, "", visitor);
        }

        /// <summary>
        /// Returns null when the whole walk finished without any element matching
        /// declaration.FullName; otherwise the range comes from the locator that was reported
        /// together with the match.
        /// </summary>
        public TextBufferRange LocateCodeElement(CodeElement codeType, DeclarationInfo declaration)
        {
            // Name comparison follows the language: exact invariant-culture comparison when
            // IsCaseSensitive is true, case-insensitive otherwise.
            FindCodeElementVisitor visitor = new FindCodeElementVisitor(declaration.FullName, this.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase);
            // A match on a member makes the visitor return false, which ends the walk with false.
            // A match on the type itself does not end it, because VisitCodeType ignores that
            // result, so a true result with a recorded element still counts as found.
            if (this.VisitCodeElement(codeType, visitor) && visitor.CodeElement == null)
                return null;


            return visitor.CodeLocator.GetCodeLocation(visitor.CodeElement);


        }

        #region DTE -> Model

        /// <summary>
        /// Returns false as soon as any visit asks to stop, and true when the subtree was walked
        /// completely or skipped.
        /// </summary>
        private bool VisitCodeElement( CodeElement codeElement, string parentName, ICodeElementVisitor activator )
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementDelegate:
                    // A delegate is reported under its own full name with no semantic and has no
                    // children to walk.
                    return activator.VisitCodeElement(codeElement.FullName, codeElement, null, DefaultCodeLocator);


                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementModule:
                    // Nested types also come through here, and VisitCodeType names them by their
                    // own FullName, so parentName is not passed on.
                    return this.VisitCodeType((CodeType) codeElement, activator);

                case vsCMElement.vsCMElementNamespace:
                    // Children are visited with the namespace's full name as their parent, and the
                    // first false result stops the loop and is propagated up.
                    foreach ( CodeElement child in codeElement.Children )
                    {
                        if ( !this.VisitCodeElement( child, codeElement.FullName, activator ) )
                            return false;
                    }
                    return true;

                case vsCMElement.vsCMElementEvent:
                    return this.VisitCodeEvent((CodeEvent) codeElement, parentName, activator);

                case vsCMElement.vsCMElementVariable:
                    return this.VisitCodeVariable((CodeVariable) codeElement, parentName, activator);

                case vsCMElement.vsCMElementProperty:
                    return this.VisitCodeProperty((CodeProperty) codeElement, parentName, activator);

                case vsCMElement.vsCMElementFunction:
                    return this.VisitCodeFunction((CodeFunction2) codeElement, parentName, activator);


                // Attributes and using/import statements produce nothing but do not stop the walk.
                case vsCMElement.vsCMElementAttribute:
                case vsCMElement.vsCMElementImportStmt: // ignoring imports
                    break;

                // An unrecognised kind is only traced; returning true lets the rest of the tree
                // still be visited.
                default:
                    Trace.TraceWarning("Unknown element kind: {0}.", codeElement.Kind);
                    break;
            }
            return true;
        }


        protected bool VisitCodeType( CodeType codeType, ICodeElementVisitor activator )
        {
            string assemblyName = (string) codeType.ProjectItem.ContainingProject.Properties.Item( "AssemblyName" ).Value;

            // Removing the space after commas gives generic type names one canonical form, e.g.
            // "Dictionary<string, int>" becomes "Dictionary<string,int>", so they compare equal to
            // names written without spaces.
            string typeName = codeType.FullName.Replace(", ", ",");

            // The visitor's result for the type itself is ignored, so its members are always
            // walked next.
            activator.VisitCodeElement( typeName, (CodeElement) codeType, null, DefaultCodeLocator );

            // A COMException while members are being enumerated is traced and the type is then
            // treated as fully visited (true). Members reported before the failure stay reported.
            try
            {
                foreach ( CodeElement element in codeType.Members )
                {
                    if ( !this.VisitCodeElement( element, typeName, activator ) )
                        return false;
                }
            }
            catch (COMException ex)
            {
                Trace.TraceError(ex.ToString());
            }

            return true;
        }

        /// <summary>
        /// Derived adapters report each member under a name built from parentName and return false
        /// to stop the walk, just as the visitor does.
        /// </summary>
        protected abstract bool VisitCodeEvent( CodeEvent codeEvent, string parentName, ICodeElementVisitor activator );
        protected abstract bool VisitCodeVariable( CodeVariable codeVariable, string parentName, ICodeElementVisitor activator );
        protected abstract bool VisitCodeProperty( CodeProperty codeProperty, string parentName, ICodeElementVisitor activator );
        protected abstract bool VisitCodeFunction( CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator );

        #endregion

        #region Model -> String

        /// <summary>
        /// Characters that separate identifiers in a type name: generic argument lists, array
        /// brackets, pointer, by-ref and nullable markers, and spaces.
        /// </summary>
        private readonly char[] typeNameTokens = new[] {',', '<', '>', ' ', '[', ']', '*', '&', '?'};
        public abstract bool IsCaseSensitive { get; }
        /// <summary>
        /// Maps type names as they appear in code-model strings to the language's alias, used when
        /// a parameter type has no full name.
        /// </summary>
        protected abstract Dictionary<string, string> ReverseTypeAliases { get; }

        /// <summary>
        /// Scans typeName left to right, treating each run of text between separator characters as
        /// an identifier and copying the separators between them. E.g.
        /// "System.Collections.Generic.List&lt;System.Int32&gt;" splits into
        /// "System.Collections.Generic.List", '&lt;', "System.Int32", '&gt;'; with an alias map
        /// entry for "System.Int32", that identifier is written as the alias instead. An empty
        /// typeName appends nothing.
        /// </summary>
        protected void BuildClassViewTypeName( StringBuilder stringBuilder, string typeName, ClassViewNameOptions options, Dictionary<string, string> typeAliases )
        {
            int position = 0;
            int identifierStart = 0;
            while ( position < typeName.Length )
            {

                // No more separators means the rest of the string is the last identifier; '\0'
                // marks that no separator is to be written after it.
                position = typeName.IndexOfAny( this.typeNameTokens, position );
                char currentSeparator;

                if ( position < 0 )
                {
                    position = typeName.Length;
                    currentSeparator = '\0';
                }
                else
                {
                    currentSeparator = typeName[position];
                }


                // With RemoveSpace a space is dropped together with the text since the previous
                // separator. In "A, B" that text is the empty run after the comma, so the result
                // is "A,B".
                bool ignoreSeparator = false;
                if ( (currentSeparator == ' ') && ((options & ClassViewNameOptions.RemoveSpace) != 0) )
                    ignoreSeparator = true;

                if ( !ignoreSeparator )
                {
                    // Adjacent separators such as ">>" or ", " give an empty identifier here.
                    string identifier = typeName.Substring( identifierStart, position - identifierStart );

                    bool appliedAlias = false;
                    string typeAlias;
                    // An alias takes priority over namespace stripping and is written as it is in
                    // the map.
                    if ( ((options & ClassViewNameOptions.IgnoreTypeAliases) == 0) && (typeAliases.TryGetValue( identifier, out typeAlias )) )
                    {
                        stringBuilder.Append( typeAlias );
                        appliedAlias = true;
                    }


                    if ( !appliedAlias )
                    {
                        if ( (options & ClassViewNameOptions.IgnoreNamespaces) == 0 )
                        {
                            stringBuilder.Append( identifier );
                        }
                        else
                        {
                            // With IgnoreNamespaces only the name part returned by
                            // NameUtils.SplitDottedName is written and the dotted prefix is
                            // dropped.
                            string name;
                            string ns;
                            NameUtils.SplitDottedName( identifier, out ns, out name );
                            stringBuilder.Append( name );

                        }
                    }

                    // SpaceAfterGenericParameter writes every comma as ", ", so "A,B" becomes "A,
                    // B".
                    if ( (currentSeparator == ',') && ((options & ClassViewNameOptions.SpaceAfterGenericParameter) != 0) )
                    {
                        stringBuilder.Append( ", " );
                    }
                    else if ( currentSeparator != '\0' )
                    {
                        stringBuilder.Append( currentSeparator );
                    }
                }
                // Skipping the separator character starts the next identifier right after it. When
                // the last identifier has been written this moves past the end and ends the loop.
                position += 1;
                identifierStart = position;
            }
        }

        /// <summary>
        /// Convenience wrapper that builds the name into a fresh builder through the kind
        /// dispatcher below.
        /// </summary>
        public string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options)
        {
            StringBuilder stringBuilder = new StringBuilder( 128 );
            this.BuildClassViewName(stringBuilder, declaration, options);
            return stringBuilder.ToString(); 
        }

        public abstract void BuildClassViewName( StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, EventDeclarationInfo property, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options );
        public abstract void BuildClassViewName( StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options );


        /// <summary>
        /// Only a getter that has parameters (an indexer) produces output, written as "(T1, T2)". A
        /// property without a getter, or whose getter has no parameters, appends nothing.
        /// </summary>
        protected void AppendParameters( StringBuilder result, CodeProperty codeProperty )
        {
            if ((codeProperty.Getter != null) && (codeProperty.Getter.Parameters.Count > 0))
            {
                result.Append('(');

                this.AppendParameters(result, codeProperty.Getter.Parameters);

                result.Append(')');
            }

        }

        /// <summary>
        /// Parentheses are written only when there is at least one parameter or a non-empty
        /// additionalArg, so a parameterless method gets no "()". E.g. two parameters plus "x" give
        /// "(A, B, x)", while none plus "x" give "(x)".
        /// </summary>
        protected void AppendParameters( StringBuilder result, CodeFunction2 codeFunction, string additionalArg )
        {
            if ((codeFunction.Parameters.Count > 0) || !string.IsNullOrEmpty(additionalArg))
            {
                result.Append("(");

                int i = this.AppendParameters(result, codeFunction.Parameters);

                if (!string.IsNullOrEmpty(additionalArg))
                {
                    // The count returned for the real parameters decides whether additionalArg
                    // needs a separating comma.
                    if (i > 0)
                        result.Append(", ");

                    result.Append(additionalArg);
                }

                result.Append(")");

            }
        }

        /// <summary>
        /// Writes the parameters separated by ", " and returns how many were written; a null or
        /// empty collection writes nothing and returns 0.
        /// </summary>
        private int AppendParameters(StringBuilder result, CodeElements codeParameters)
        {
            int parameterCount = 0;
            if ((codeParameters != null) && (codeParameters.Count > 0))
            {
                foreach (CodeParameter2 parameter in codeParameters)
                {
                    if (parameterCount > 0)
                        result.Append(", ");

                    // Only out and ref get a prefix, using the language's own keyword; all other
                    // parameter kinds are written as the type alone.
                    switch (parameter.ParameterKind)
                    {
                        case vsCMParameterKind.vsCMParameterKindOut:
                            result.Append(this.ParamKeywordOutName).Append(" ");
                            break;
                        case vsCMParameterKind.vsCMParameterKindRef:
                            result.Append(this.ParamKeywordRefName).Append(" ");
                            break;
                    }

                    // When the code model gives no full type name, the display string is rewritten
                    // token by token with the reverse alias map applied; otherwise the full name
                    // is written unchanged.
                    if (string.IsNullOrEmpty(parameter.Type.AsFullName))
                    {
                        this.BuildClassViewTypeName(result, parameter.Type.AsString, ClassViewNameOptions.None, this.ReverseTypeAliases);
                    }
                    else
                    {
                        result.Append(parameter.Type.AsFullName);
                    }

                    parameterCount++;
                }
            }
            return parameterCount;
        }
        /// <summary>
        /// Keywords that derived adapters give for out and ref parameters in their language.
        /// </summary>
        protected abstract string ParamKeywordOutName { get; }
        protected abstract string ParamKeywordRefName { get; }

        /// <summary>
        /// Collects every interface reachable from parent whose FullName ends with
        /// interfaceEndString. Classes and structs start from their implemented interfaces,
        /// interfaces from their bases, and any other parent adds nothing. No duplicate check is
        /// made, so an interface reachable along two paths is added twice.
        /// </summary>
        protected static void PopulateInterfaceImplementationsRecursive(object parent, string interfaceEndString, List<CodeInterface2> interfaceList)
        {
            CodeElements implElements = null;

            // handle classes
            if (parent is CodeClass2)
            {
                implElements = ((CodeClass2)parent).ImplementedInterfaces;
            }
            else if (parent is CodeStruct2)
            {
                implElements = ((CodeStruct2)parent).ImplementedInterfaces;
            }
            // handle interfaces
            else if (parent is CodeInterface2)
            {
                implElements = ((CodeInterface2)parent).Bases;
            }

            if (implElements != null && implElements.Count > 0)
            {
                foreach (CodeElement implIF in implElements)
                {
                    CodeInterface2 implIF2 = implIF as CodeInterface2;
                    if (implIF2!=null)
                    {
                        // EndsWith(string) compares using the current culture.
                        if (implIF2.FullName.EndsWith(interfaceEndString)) interfaceList.Add(implIF2);
                        // Recursion goes into each interface's bases whether or not that interface
                        // matched; elements that are not CodeInterface2 are neither added nor
                        // recursed into.
                        PopulateInterfaceImplementationsRecursive(implIF2, interfaceEndString, interfaceList);
                        
                    }
                }
            }
        }

        /// <summary>
        /// nameTranslator is a flat list of pairs: even positions hold source names and the
        /// following odd position holds the replacement. E.g. for ["A","B","C","D"], "C" returns
        /// "D" with applied true, while "E" returns "E" with applied false.
        /// </summary>
        private static string TranslateName(string name, IList<string> nameTranslator, out bool applied)
        {
            if ((nameTranslator == null) || (nameTranslator.Count == 0))
            {
                applied = false;
                return name;
            }

            for (int i = 0; i < nameTranslator.Count; i += 2)
            {

                // Exact, case-sensitive string equality; the first matching pair wins.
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
        /// Writes prefix (when non-empty) and the translated name only when a translation exists.
        /// On false nothing is appended, leaving the caller to write the name in its own form.
        /// </summary>
        protected bool TranslatePropertyName(StringBuilder result, string prefix, string name)
        {
            bool translationApplied;


            string translatedName = TranslateName(name, this.PropertyNameTranslations, out translationApplied);

    
            if (translationApplied)
            {
                if (!string.IsNullOrEmpty(prefix))
                    result.Append(prefix);
                result.Append(translatedName);
            }

            return translationApplied;
        }

        /// <summary>
        /// Pair list in the format TranslateName reads, supplied by each language.
        /// </summary>
        protected abstract IList<string> PropertyNameTranslations { get; }

      


        /// <summary>
        /// By default the displayed kind is the declaration's own kind; languages may override this
        /// to show a different one.
        /// </summary>
        public virtual DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            return declaration.Kind;
        }

        /// <summary>
        /// Casts the declaration to the class matching its Kind and calls the abstract per-kind
        /// builder.
        /// </summary>
        public void BuildClassViewName(StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options)
        {
            switch ( declaration.Kind )
            {
                case DeclarationKind.Accessor:
                    this.BuildClassViewName(stringBuilder, (AccessorDeclarationInfo) declaration, options);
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
                    // A parameter is shown as its parent method's name followed by "." and the
                    // parameter name.
                    ParameterDeclarationInfo parameter = (ParameterDeclarationInfo)declaration;
                    this.BuildClassViewName(stringBuilder, parameter.ParentMethod, options);
                    stringBuilder.Append('.');
                    stringBuilder.Append(parameter.ParameterName);
                    break;
                 case DeclarationKind.Operator:
                    this.BuildClassViewName(stringBuilder, (OperatorDeclarationInfo)declaration, options);
                    break;
                default:
                    // Kinds without a builder fall back to the declaration's FullName unchanged.
                    stringBuilder.Append(declaration.FullName);
                    break;
            }
            
        }

        #endregion


        

        #region Utilities

        /// <summary>
        /// Visitor that searches for one name and records the element and locator of the match.
        /// </summary>
        private class FindCodeElementVisitor : ICodeElementVisitor
        {
            private readonly StringComparison stringComparison;
            private readonly string declarationName;

            public FindCodeElementVisitor( string declarationName, StringComparison stringComparison )
            {
                this.declarationName = declarationName;
                this.stringComparison = stringComparison;
            }

            public CodeElement CodeElement { get; private set;}
            public ICodeLocator CodeLocator { get; private set; }

            /// <summary>
            /// A match stores the element and its locator and returns false to end the walk; every
            /// other name returns true to keep searching.
            /// </summary>
            public bool VisitCodeElement(string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator)
            {
                if ( string.Equals( codeElementName, this.declarationName, this.stringComparison ) )
                {
                    this.CodeElement = codeElement;
                    this.CodeLocator = codeLocator;
                    return false;
                }
                else
                {
                    return true;
                }
            }

            /// <summary>
            /// A hidden element is matched by its own name, but the recorded element and locator
            /// are its parent's, so the located range is the parent's. The semantic and display
            /// name are not used.
            /// </summary>
            public bool VisitHiddenCodeElement( string codeElementName, string parentCodeElementName, CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
            {
                return this.VisitCodeElement( codeElementName, parentCodeElement, semantic, parentCodeLocator );
            }
        }


        #endregion
    }
}
