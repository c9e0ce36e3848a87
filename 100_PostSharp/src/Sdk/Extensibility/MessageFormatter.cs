/*
 * Turns expressions and code elements into diagnostic text. XPathExpressionEvaluator runs XPath
 * expressions against an empty document, resolving variables through project properties and
 * offering two custom functions. Each result is reduced to one string or to null.
 * MessageFormatter, when built with a project, becomes the global MessageSource formatter. Its
 * Format method replaces code elements among the arguments with display names before calling
 * string.Format. IsMessageIgnored walks from a declaration outward, looking for suppression
 * attributes that carry the message number. Without a project Domain, formatting passes the
 * arguments through unchanged and no message is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Evaluates XPath expressions on behalf of a project. One ProjectContext is shared by every
    /// evaluation, and each call overwrites its message location.
    /// </summary>
    internal class XPathExpressionEvaluator
    {
        private readonly Project project;
        private readonly ProjectContext projectContext;
        /// <summary>
        /// The document holds a single empty element. Expressions are evaluated against it only so
        /// that their variables and functions run; it carries no real data to query.
        /// </summary>
        private readonly System.Xml.XPath.XPathDocument document = new System.Xml.XPath.XPathDocument( new System.Xml.XmlTextReader( new System.IO.StringReader( "<Node></Node>" ) ) );
        /// <summary>
        /// Compiled expressions keyed by their exact, case-sensitive text, so each distinct
        /// expression is compiled only once.
        /// </summary>
        private readonly Dictionary<string, System.Xml.XPath.XPathExpression> compiledExpressions = new Dictionary<string, System.Xml.XPath.XPathExpression>();

        public XPathExpressionEvaluator( Project project )
        {
            this.project = project;
            // The context gets a back-reference to this evaluator so that its variables and
            // functions can reach the project.
            this.projectContext = new ProjectContext( this );
        }

        public string Evaluate( string expression, MessageLocation messageLocation )
        {
            try
            {
                // Stored on the shared context before compiling, so that variables resolved from
                // here on are created with this call's location.
                this.projectContext.MessageLocation = messageLocation;

                System.Xml.XPath.XPathExpression compiled;
                // The first call with a given text compiles it and caches the result; later calls
                // with the same text reuse the compiled form.
                if ( !this.compiledExpressions.TryGetValue( expression, out compiled ) )
                {
                    compiled = System.Xml.XPath.XPathExpression.Compile( expression, this.projectContext );
                    this.compiledExpressions.Add( expression, compiled );
                }

                // XPath evaluation yields a string, a number, a boolean or a node-set iterator;
                // the code below reduces each of these to a string or to null.
                object result = this.document.CreateNavigator().Evaluate( compiled );
                if ( result == null )
                    return null;

                string strResult = result as string;
                if ( strResult != null )
                    return strResult;

                // A node-set returns its first node converted to a string, which is that node's
                // text value. An empty node-set returns null, while a set of several nodes returns
                // only the first.
                System.Collections.IEnumerable nodesetResult = result as System.Collections.IEnumerable;
                if ( nodesetResult != null )
                {
                    var enumerator = nodesetResult.GetEnumerator();
                    if ( !enumerator.MoveNext() )
                        return null;
                    result = enumerator.Current;
                }

                // Numbers and booleans are formatted with the invariant culture, so 1.5 gives
                // "1.5" and true gives "True" whatever the machine locale.
                return System.Convert.ToString( result, CultureInfo.InvariantCulture );
            }
            catch ( Exception x )
            {
                // Any exception, whether from compiling or from evaluating, is reported as error
                // PS0205 at the given location with the expression and the exception message, and
                // the caller receives null.
                CoreMessageSource.Instance.Write( messageLocation, SeverityType.Error, "PS0205", expression, x.Message );
                return null;
            }
        }


        /// <summary>
        /// XSLT context that resolves variables and functions for the evaluator. Names are matched
        /// case-insensitively and any namespace prefix is ignored.
        /// </summary>
        private class ProjectContext : System.Xml.Xsl.XsltContext
        {
            private readonly XPathExpressionEvaluator parent;
            private readonly Dictionary<string, System.Xml.Xsl.IXsltContextVariable> variables = new Dictionary<string, System.Xml.Xsl.IXsltContextVariable>( StringComparer.OrdinalIgnoreCase );
            private readonly Dictionary<string, System.Xml.Xsl.IXsltContextFunction> functions = new Dictionary<string, System.Xml.Xsl.IXsltContextFunction>( StringComparer.OrdinalIgnoreCase );

            public ProjectContext( XPathExpressionEvaluator parent )
            {
                this.parent = parent;

                // Only these two functions exist, callable as has-plugin(...) and environment(...)
                // in any letter case.
                this.functions.Add( "has-plugin", new HasPlugInFunction( this.parent ) );
                this.functions.Add( "environment", EnvironmentFunction.Instance );
            }

            public MessageLocation MessageLocation { get; set; }



            public override System.Xml.Xsl.IXsltContextVariable ResolveVariable( string prefix, string name )
            {
                System.Xml.Xsl.IXsltContextVariable result;
                if ( !this.variables.TryGetValue( name, out result ) )
                {
                    // No name is rejected here: every variable name gets a Variable, which is
                    // cached for reuse. Only evaluating it decides whether a matching property
                    // exists.
                    result = new Variable( this.parent, name, this.MessageLocation );
                    this.variables.Add( name, result );
                }
                return result;
            }

            public override System.Xml.Xsl.IXsltContextFunction ResolveFunction( string prefix, string name, System.Xml.XPath.XPathResultType[] argTypes )
            {
                System.Xml.Xsl.IXsltContextFunction result;

                // Argument types are not checked here; each function's Invoke checks its own
                // argument count and handles the value.
                this.functions.TryGetValue( name, out result );

                return result;
            }

            public override bool PreserveWhitespace( System.Xml.XPath.XPathNavigator node )
            {
                return false;
            }

            public override int CompareDocument( string baseUri, string nextbaseUri )
            {
                // Expressions that need cross-document ordering throw here, and Evaluate reports
                // the failure as PS0205.
                throw new NotSupportedException();
            }

            public override bool Whitespace
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// environment(name) returns the value of the named process environment variable, or
            /// null when that variable is not set.
            /// </summary>
            class EnvironmentFunction : System.Xml.Xsl.IXsltContextFunction
            {

                private EnvironmentFunction()
                {

                }

                #region IXsltContextFunction Members

                public object Invoke( System.Xml.Xsl.XsltContext xsltContext, object[] args, System.Xml.XPath.XPathNavigator docContext )
                {
                    if ( args == null )
                        throw new ArgumentNullException( "args" );

                    if ( args.Length != 1 )
                        throw new ArgumentOutOfRangeException( "args" );

                    // The argument is converted with the invariant culture before use as the
                    // variable name, so a number argument becomes its invariant text.
                    string variableName = System.Convert.ToString( args[0], CultureInfo.InvariantCulture );

                    return Environment.GetEnvironmentVariable( variableName );
                }

                public int Minargs
                {
                    get { return 1; }
                }

                public int Maxargs
                {
                    get { return 1; }
                }

                public System.Xml.XPath.XPathResultType ReturnType
                {
                    get { return System.Xml.XPath.XPathResultType.Navigator; }
                }

                public System.Xml.XPath.XPathResultType[] ArgTypes
                {
                    get
                    {
                        return new[] { System.Xml.XPath.XPathResultType.Navigator };
                    }
                }

                #endregion

                public readonly static EnvironmentFunction Instance = new EnvironmentFunction();
            }

            /// <summary>
            /// has-plugin(name) asks the project whether it can find a plug-in with that name.
            /// </summary>
            class HasPlugInFunction : System.Xml.Xsl.IXsltContextFunction
            {
                private readonly XPathExpressionEvaluator parent;

                public HasPlugInFunction( XPathExpressionEvaluator parent )
                {
                    this.parent = parent;
                }

                #region IXsltContextFunction Members

                public object Invoke( System.Xml.Xsl.XsltContext xsltContext, object[] args, System.Xml.XPath.XPathNavigator docContext )
                {
                    if ( args == null )
                        throw new ArgumentNullException( "args" );

                    if ( args.Length != 1 )
                        throw new ArgumentOutOfRangeException( "args" );

                    // A null argument returns false without asking the project.
                    if ( args[0] == null )
                        return false;

                    string plugInName = System.Convert.ToString( args[0], CultureInfo.InvariantCulture );

                    return this.parent.project.CanFindPlugIn( plugInName );
                }

                public int Minargs
                {
                    get { return 1; }
                }

                public int Maxargs
                {
                    get { return 1; }
                }

                public System.Xml.XPath.XPathResultType ReturnType
                {
                    get { return System.Xml.XPath.XPathResultType.Boolean; }
                }

                public System.Xml.XPath.XPathResultType[] ArgTypes
                {
                    get { return new[] { System.Xml.XPath.XPathResultType.Navigator }; }
                }

                #endregion
            }

            /// <summary>
            /// Resolves $name by reading the project property of that name and then evaluating the
            /// property's text through the project.
            /// </summary>
            class Variable : System.Xml.Xsl.IXsltContextVariable
            {
                private readonly XPathExpressionEvaluator parent;

                private readonly string variableName;
                private readonly MessageLocation messageLocation;
                public Variable( XPathExpressionEvaluator parent, string variableName, MessageLocation messageLocation )
                {
                    this.parent = parent;

                    this.variableName = variableName;
                    this.messageLocation = messageLocation;
                }

                #region IXsltContextVariable Members

                public object Evaluate( System.Xml.Xsl.XsltContext xsltContext )
                {
                    var expression = new StringBuilder();
                    // A property the project cannot evaluate makes the variable's value null.
                    if ( !this.parent.project.EvaluateProperty( expression, this.variableName ) )
                        return null;

                    string expressionString = expression.ToString();

                    // An empty property value is returned as the empty string and is not passed to
                    // the project's evaluator.
                    if ( string.IsNullOrEmpty( expressionString ) )
                    {
                        return "";
                    }
                    else
                    {
                        return this.parent.project.Evaluate( expressionString, false, null );
                    }
                }

                public bool IsLocal
                {
                    get { return true; }
                }

                public bool IsParam
                {
                    get { return false; }
                }

                public System.Xml.XPath.XPathResultType VariableType
                {
                    get { return System.Xml.XPath.XPathResultType.Navigator; }
                }

                #endregion
            }
        }
    }

    /// <summary>
    /// A set of features related to interaction with the rest of the application (i.e. messages IDs).
    /// </summary>
    [Obfuscation( Exclude = true )]
    internal class MessageFormatter : IMessageFormatter, IFormattingService
    {


        #region Construction

        /// <summary>
        /// Without a project, Format leaves its arguments untouched and IsMessageIgnored always
        /// returns false. This instance is also not registered as MessageSource.Formatter.
        /// </summary>
        public MessageFormatter()
        {
        }

        public MessageFormatter( IProject project )
        {
            // The cast requires the concrete Project type; any other IProject implementation
            // throws InvalidCastException.
            this.project = (Project)project;

            // Register it as the global formatter.
            MessageSource.Formatter = this;
        }


        #endregion

        #region IFormattingService Members

        private readonly Project project;

        /// <summary>
        /// Fallback for IsMessageIgnored: when a message location resolves to no declaration, the
        /// attributes on this module's assembly manifest are checked instead.
        /// </summary>
        public ModuleDeclaration CurrentModule { get; set; }

        public bool IsMessageIgnored( string messageNumber, MessageLocation messageLocation )
        {
            if ( this.project?.Domain == null )
                return false;

            // A null location returns false directly, without trying the CurrentModule fallback.
            if ( messageLocation == null )
                return false;

            var declaration = this.GetDeclaration( messageLocation.CodeElement );

            return this.IsMessageIgnored( messageNumber, declaration );
        }

        private MetadataDeclaration GetDeclaration( object codeElement )
        {
            this.GetDeclaration( codeElement, out var d, out var n );
            return d;
        }

        /// <summary>
        /// Prefers the nameable output over the declaration. For a constructed generic type this is
        /// the full type signature rather than its definition, so the signature is what gets
        /// displayed.
        /// </summary>
        private IWriteReflectionName GetNamed( object codeElement )
        {
            this.GetDeclaration( codeElement, out var d, out var n );
            return n ?? d as IWriteReflectionName;
        }

        /// <summary>
        /// Maps a message argument to a code-model declaration and to something that can write its
        /// name. It tries, in order: a generic member reference (using its member), a declaration
        /// itself, an annotation (recursing into its target element), and finally a reflection
        /// member or parameter, possibly wrapped in a LocationInfo, which is looked up in the
        /// module that defines its declaring type. Both outputs are null when nothing matches.
        /// </summary>
        private void GetDeclaration( object codeElement, out MetadataDeclaration declaration, out IWriteReflectionName named )
        {
            if ( codeElement is GenericMemberReference memberReference )
            {
                // The direct cast assumes the referenced member is a MetadataDeclaration; any
                // other member type throws InvalidCastException.
                declaration = (MetadataDeclaration) memberReference.Member;
                named = declaration as IWriteReflectionName;
                return;
            }
            else
            {
                declaration = codeElement as MetadataDeclaration;
                if ( declaration != null )
                {
                    named = declaration as IWriteReflectionName;
                    return;
                }
            }

            if ( codeElement is IAnnotationInstance annotation )
            {
                this.GetDeclaration( annotation.TargetElement, out declaration, out named );
                return;
            }

            // Unwrap LocationInfo.
            var location = codeElement as LocationInfo;
            // A LocationInfo is replaced by the reflection object it wraps, so it resolves like
            // that member.
            if ( location != null )
                codeElement = location.UnderlyingReflectionObject;

            var member = codeElement as MemberInfo;
            if ( member == null )
            {
                // A reflection parameter contributes only its member, which is used to find the
                // module. codeElement still holds the parameter itself for FindDeclaration below.
                var parameter = codeElement as ParameterInfo;
                if ( parameter != null )
                    member = parameter.Member;
            }

            if ( member != null )
            {
                // Array, pointer and by-ref types are stripped down to their innermost element
                // type, so int[][] becomes int before the module lookup.
                Type type = GetUneratedType( ReflectionHelper.GetDeclaringType( member ) );


                // If the domain has no definition for that type, module stays null and the method
                // falls through, returning nulls.
                ModuleDeclaration module = this.project.Domain.FindTypeDefinition( type, BindingOptions.Default )?.Module;

                Type reflectionType = codeElement as Type;

                if ( module != null )
                {

                    if ( reflectionType != null )
                    {
                        // A constructed generic type such as List<int> must bind as a generic
                        // instance; a generic definition or a non-generic type binds with the
                        // default options.
                        ITypeSignature t = module.FindType( reflectionType, reflectionType.IsGenericType && !reflectionType.IsGenericTypeDefinition ? BindingOptions.RequireGenericInstance : BindingOptions.Default );
                        // This lookup does not throw. When no definition exists, both outputs are
                        // null; otherwise named keeps the signature t rather than the definition.
                        declaration = t.GetTypeDefinition( BindingOptions.DontThrowException );
                        if ( declaration == null )
                        {
                            named = null;
                        }
                        else
                        {
                            named = t;
                        }

                        return;
                    }
                    else if ( module.FindDeclaration( codeElement, true, out declaration, out TokenType token ) )
                    {
                        named = declaration as IWriteReflectionName;
                        return;
                    }
                }

            }

            declaration = null;
            named = null;
        }

        /// <summary>
        /// Recurses until the type has no element type, so every array, pointer and by-ref layer is
        /// removed.
        /// </summary>
        internal static Type GetUneratedType( Type input )
        {
            if ( !input.HasElementType )
            {
                return input;
            }
            else
            {
                return GetUneratedType( input.GetElementType() );
            }
        }

        /// <summary>
        /// Walks outward from the declaration. A module declaration also checks its assembly
        /// manifest's attributes; then the declaration's own attributes are checked; then the walk
        /// recurses into the parent. The first match returns true, and the walk returns false once
        /// no MetadataDeclaration parent remains. A null declaration falls back to CurrentModule's
        /// assembly manifest, or returns false when that is unavailable.
        /// </summary>
        private bool IsMessageIgnored( string messageNumber, MetadataDeclaration declaration )
        {
            if ( declaration == null )
            {
                if ( this.CurrentModule?.AssemblyManifest == null )
                    return false;

                return this.IsMessageIgnored( messageNumber, this.CurrentModule.AssemblyManifest );
            }

            MetadataDeclaration parent;
            if ( declaration is ModuleDeclaration moduleDeclaration && moduleDeclaration.AssemblyManifest != null )
            {
                if ( IsMessageIgnored( messageNumber, moduleDeclaration.AssemblyManifest.CustomAttributes ) )
                    return true;
            }

            if ( IsMessageIgnored( messageNumber, declaration.CustomAttributes ) )
                return true;

            parent = null;

            if ( declaration is MethodDefDeclaration methodDeclaration )
            {
                // For a method, the method group found here, when there is one, takes the place of
                // the declared parent as the next step of the walk.
                parent = methodDeclaration.FindParentMethodGroup();
            }

            if ( parent == null )
                parent = declaration.Parent as MetadataDeclaration;

            return ( parent != null && this.IsMessageIgnored( messageNumber, parent ) );
        }

        /// <summary>
        /// Looks for SuppressWarningAttribute instances whose first constructor argument equals the
        /// message number ignoring case, so "ps0205" suppresses "PS0205". An empty collection
        /// returns false before any module lookup is done.
        /// </summary>
        private static bool IsMessageIgnored( string messageNumber, CustomAttributeDeclarationCollection customAttributes )
        {
            if ( customAttributes.Count == 0 )
                return false;

            ModuleDeclaration module = ( (MetadataDeclaration)customAttributes.Owner ).Module;
            // The attribute type is resolved once per module and stored in the module's cache.
            // Because the binding does not throw, a module where the type can't be found gets a
            // null entry, which the loop below skips.
            Assets assets = module.Cache.GetModuleItem( m => new Assets( m ) );

            foreach ( ITypeSignature t in assets.SuppressWarningAttributeTypes )
            {
                if ( t == null )
                    continue;

                var customAttributeEnumerator = customAttributes.GetByTypeEnumerator( (IType) t, false );
                while ( customAttributeEnumerator.MoveNext() )
                {
                    // Assumes the first constructor argument holds the message number as a string.
                    string ignoredMessage = (string)customAttributeEnumerator.Current.ConstructorArguments[0].Value.Value;
                    if ( string.Equals( messageNumber, ignoredMessage, StringComparison.OrdinalIgnoreCase ) )
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ensures that the <paramref name="arguments"/> array is of type <c>object[]</c>, and not
        /// of a derived array type, so that it can be later modified.
        /// </summary>
        private static void EnsureArrayOfObjects( ref object[] arguments )
        {
            // Array covariance lets a params object[] parameter receive, for example, a
            // MemberInfo[]. Storing a display string into such an array would throw
            // ArrayTypeMismatchException, so its elements are first copied into a plain object[].
            // The caller's original array is left unchanged.
            if ( arguments.GetType() != typeof( object[] ) )
            {
                object[] newArray = new object[arguments.Length];
                for ( int i = 0; i < arguments.Length; i++ )
                {
                    newArray[i] = arguments[i];
                }
                arguments = newArray;
            }
        }


        /// <summary>
        /// Uses the method-usage index to find the single method that uses the given declaration;
        /// zero users or several users give null. If that user is itself an anonymous method or a
        /// local function, the search repeats from it. A lambda nested in a local function of
        /// method Run therefore resolves to Run, or to null if any step is ambiguous.
        /// </summary>
        private MethodDefDeclaration GetContainingMethod( MetadataDeclaration metadataDeclaration, IIndexMethodUsageService indexMethodUsageService, ICompilerAdapterService compilerAdapterService )
        {
            ICollection<MethodDefDeclaration> methodDefs = indexMethodUsageService.GetUsedBy( metadataDeclaration );
            if ( methodDefs.Count == 1 )
            {
                MethodDefDeclaration methodDef = null;
                // The collection has exactly one element here; the loop just takes it out without
                // needing an indexer.
                foreach ( MethodDefDeclaration value in methodDefs )
                {
                    methodDef = value;
                }


                if ( methodDef != null )
                {
                    if ( compilerAdapterService.IsAnonymousMethodName( methodDef.Name ) || compilerAdapterService.ParseLocalFunctionName( methodDef.Name ) != null )
                    {
                        methodDef = this.GetContainingMethod( methodDef, indexMethodUsageService, compilerAdapterService );
                    }
                }

                return methodDef;
            }

            return null;
        }

        // If the method definition is a state machine, get the corresponding method.
        private static MethodDefDeclaration GetPublicMethodDef( ICompilerAdapterService compilerAdapterService, MethodDefDeclaration methodDef )
        {
            StateMachineInfo info = compilerAdapterService.GetStateMachineInfo( methodDef );

            // For a state-machine body, PublicMethod is the user-facing method. It may be null,
            // which the caller treats as leaving the name unchanged.
            if ( info.Kind == StateMachineKind.None )
            {
                return methodDef;
            }
            else
            {
                return info.PublicMethod;
            }
        }

        /// <summary>
        /// Replaces in an argument array any declarations by their reflection name.
        /// </summary>
        private void FormatArguments( ref object[] arguments )
        {
            if ( arguments == null )
                return;

            // Each argument that resolves to something nameable is replaced by a display string.
            // All other arguments are left as they are.
            for ( int i = 0; i < arguments.Length; i++ )
            {
                object o = arguments[i];

                // A VerbatimMessageLocation is unwrapped to its code element, but it skips the
                // parameter and method rewriting below, so that element's own display name is used
                // as-is.
                VerbatimMessageLocation verbatimLocation = o as VerbatimMessageLocation;
                if ( verbatimLocation != null )
                    o = verbatimLocation.CodeElement;

                var named = this.GetNamed( o );

                if ( named != null )
                {
                    string friendlyMethodName = null, localVariable;
                    // A parameter is shown as its declaring method followed by '@' and the
                    // parameter's name; for example, parameter x of method Foo ends with "@x".
                    if ( verbatimLocation == null && named is MetadataDeclaration decl && decl.GetTokenType() == TokenType.ParamDef )
                    {
                        ParameterDeclaration paramDecl = (ParameterDeclaration)decl;
                        localVariable = paramDecl.Name;
                        named = paramDecl.DeclaringMethod;
                    }
                    else
                    {
                        localVariable = null;
                    }

                    var methodDecl = named as MetadataDeclaration;

                    // Only method definitions that are not verbatim get this treatment.
                    // State-machine bodies map to their public method, and lambdas and local
                    // functions map to their containing method plus a suffix.
                    if ( verbatimLocation == null && methodDecl != null && methodDecl.GetTokenType() == TokenType.MethodDef )
                    {
                        var codeModelProjectExtension = PostSharpEnvironment.CurrentProject;

                        var compilerAdapterService = codeModelProjectExtension.GetServiceChecked<ICompilerAdapterService>();
                        var indexMethodUsageService = codeModelProjectExtension.GetServiceChecked<IIndexMethodUsageService>();

                        if ( compilerAdapterService != null && indexMethodUsageService != null )
                        {
                            // If the method def is a state machine body, get the corresponding method.
                            var publicMethodDef = GetPublicMethodDef( compilerAdapterService, (MethodDefDeclaration)named );

                            if ( publicMethodDef != null )
                            {
                                named = publicMethodDef;

                                MethodDefDeclaration methodDef = null;

                                // A lambda inside method M is shown as M's display name followed
                                // by ".Anonymous" and the lambda's own signature. If no single
                                // containing method is found, the lambda keeps its own name.
                                if ( compilerAdapterService.IsAnonymousMethodName( publicMethodDef.Name ) )
                                {
                                    // Get the display name of the method being referenced. For lambdas, the name
                                    // is the display name of the containing method.

                                    var containingMethod = this.GetContainingMethod( publicMethodDef, indexMethodUsageService, compilerAdapterService );
                                    if ( containingMethod != null )
                                        containingMethod = GetPublicMethodDef( compilerAdapterService, containingMethod );

                                    if ( containingMethod != null )
                                    {
                                        named = containingMethod;                                        
                                        methodDef = publicMethodDef;

                                        friendlyMethodName = ".Anonymous";
                                    }
                                }
                                else
                                {
                                    // A local function named Helper inside M becomes M's display
                                    // name followed by ".Helper" and its signature. If no single
                                    // containing method is found, it keeps its own compiled name.
                                    string localFunctionName = compilerAdapterService.ParseLocalFunctionName( publicMethodDef.Name );
                                    if (localFunctionName != null)
                                    {
                                        // Get the display name of the method being referenced. For local functions, we want the
                                        // display name of the containing method followed by the local function name.
                                       
                                        var containingMethod = this.GetContainingMethod( publicMethodDef, indexMethodUsageService, compilerAdapterService );
                                        if ( containingMethod != null )
                                            containingMethod = GetPublicMethodDef( compilerAdapterService, containingMethod );

                                        if ( containingMethod != null )
                                        {
                                            named = containingMethod;                                            
                                            methodDef = publicMethodDef;

                                            friendlyMethodName = "." + localFunctionName;
                                        }
                                    }
                                }

                                // Add the parameters list and the generic parameters list.
                                if ( methodDef != null )
                                {
                                    // Appends the lambda's or local function's own generic
                                    // parameters in angle brackets, then its parameter types in
                                    // parentheses, all comma-separated display names. An empty
                                    // list adds no brackets, so a parameterless, non-generic local
                                    // function is shown as just ".Helper".
                                    StringBuilder s = new StringBuilder( friendlyMethodName );

                                    if ( methodDef.GenericParameters.Count > 0 )
                                    {
                                        s.Append( '<' );
                                        for ( int j = 0; j < methodDef.GenericParameters.Count; j++ )
                                        {
                                            if ( j > 0 )
                                                s.Append( ',' );
                                            s.Append( methodDef.GenericParameters[j].GetDisplayName() );
                                        }
                                        s.Append( '>' );
                                    }

                                    if ( methodDef.Parameters.Count > 0 )
                                    {
                                        s.Append( '(' );
                                        for ( int j = 0; j < methodDef.Parameters.Count; j++ )
                                        {
                                            if ( j > 0 )
                                                s.Append( ',' );
                                            s.Append( methodDef.Parameters[j].ParameterType.GetDisplayName() );
                                        }
                                        s.Append( ')' );
                                    }

                                    friendlyMethodName = s.ToString();
                                }
                            }


                        }
                    }

                    // The array is copied only when the first replacement is made, so a call with
                    // nothing to rename keeps the caller's array.
                    EnsureArrayOfObjects( ref arguments );
                    // The final text is built in this order: the display name, then any lambda or
                    // local-function suffix, then '@' and the parameter name.
                    arguments[i] = named.GetDisplayName();

                    if ( friendlyMethodName != null )
                    {
                        arguments[i] = arguments[i]?.ToString() + friendlyMethodName;
                    }

                    if (localVariable != null)
                    {
                        arguments[i] = arguments[i]?.ToString() + '@' + localVariable;
                    }
                }
            }
        }

        public string Format( string format, params object[] arguments )
        {
            // Without an explicit provider, messages are formatted with the invariant culture.
            return this.Format( CultureInfo.InvariantCulture, format, arguments );
        }

        public string Format( IFormatProvider provider, string format, params object[] arguments )
        {
            // Arguments are rewritten only when the project has a domain to resolve code elements
            // against.
            if ( this.project?.Domain != null )
                this.FormatArguments( ref arguments );

            try
            {
                // Any exception from string.Format, such as a placeholder index beyond the number
                // of arguments, is returned as a descriptive message instead of being thrown.
                return string.Format( provider, format, arguments );
            }
            catch (Exception e)
            {
                return "Cannot format the error message \"" + format + "\": " + e.Message;
            }
        }

        /// <summary>
        /// Per-module lookup results kept in the module's cache. They hold the suppression
        /// attribute type as it binds in that module, which is null when it can't be found.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature[] SuppressWarningAttributeTypes;

            public Assets( ModuleDeclaration module )
            {
                SuppressWarningAttributeTypes = new ITypeSignature[] { module.FindType( typeof( SuppressWarningAttribute ), BindingOptions.OnlyExisting | BindingOptions.DontThrowException ) };
            }
        }

        #endregion
    }
}
