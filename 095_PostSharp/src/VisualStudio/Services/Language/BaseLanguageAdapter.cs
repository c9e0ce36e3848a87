/*
 * Shared base for language adapters that walk the Visual Studio EnvDTE code model and format
 * declaration names. The public VisitCodeElement descends from one code element through
 * namespaces, types and members. It hands each named element to an ICodeElementVisitor until the
 * visitor returns false, and LocateCodeElement uses this with a name-matching visitor to find a
 * declaration's text range. Naming helpers split type strings at separators, apply aliases or
 * strip namespaces, and append parameter lists with ref/out keywords. Subclasses supply the
 * keywords, alias table, member visitors and the per-kind BuildClassViewName overloads that the
 * kind-switching dispatcher calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Immutable;
using System.Collections.Generic;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Language
{
  /// <summary>
  /// Language-neutral part of an adapter; a subclass supplies the case rule, keywords, alias table
  /// and the visitors for events, variables, properties and functions.
  /// </summary>
  [Immutable]
  abstract class BaseLanguageAdapter : ILanguageAdapter
  {
    /// <summary>
    /// Locator reported for delegates and types found during traversal; it is built to target the
    /// vsCMPartNavigate part of an element.
    /// </summary>
    protected static readonly DefaultCodeLocator DefaultCodeLocator = new DefaultCodeLocator( vsCMPart.vsCMPartNavigate );
    /// <summary>
    /// Characters at which BuildClassViewTypeName splits a type string; each is copied to the
    /// output, except a space when RemoveSpace is set.
    /// </summary>
    private static readonly char[] typeNameTokens = new[]
      {
        ',', '<', '>', ' ', '[', ']', '*', '&', '?'
      };
    /// <summary>
    /// The three values are set only here; the private setters are not called anywhere else in this
    /// class.
    /// </summary>
    protected BaseLanguageAdapter( string name, string languageGuid, Guid libraryGuid )
    {
      this.LibraryGuid = libraryGuid;
      this.LanguageGuid = languageGuid;
      this.LanguageName = name;
    }

    /// <summary>Gets the GUID of the support library for this language (methods).</summary>
    public Guid LibraryGuid { get; private set; }

    /// <summary>
    /// Gets the name of the programming language.
    /// </summary>
    public string LanguageName { get; private set; }

    /// <summary>The GUID of the language project factory.</summary>
    public string LanguageGuid { get; private set; }

    /// <summary>
    /// Chooses InvariantCulture or InvariantCultureIgnoreCase when LocateCodeElement compares
    /// names.
    /// </summary>
    public abstract bool IsCaseSensitive { get; }

    public abstract string SourceCodeFileExtension{ get; }

    /// <summary>
    /// Alias table passed to BuildClassViewTypeName when a parameter type has no full name; keys
    /// are matched against whole pieces between separators.
    /// </summary>
    protected abstract ImmutableDictionary<string, string> ReverseTypeAliases { get; }

    public abstract void AddAttribute( FileCodeModel fileCodeModel, AttributeDescription attribute );

    /// <summary>
    /// Returns false when the visitor stopped the walk and true when the walk ran to the end; the
    /// starting element gets an empty parent name.
    /// </summary>
    public bool VisitCodeElement( [Required] CodeElement codeElement, [Required] ICodeElementVisitor visitor )
    {
      return this.VisitCodeElement(codeElement, "", visitor);
    }

    public abstract ICodeLocator CodeLocator { get; }


    /// <summary>
    /// Returns null when no visited name equals declaration.FullName under the language's case
    /// rule, because the walk then finishes with true.
    /// </summary>
    public TextBufferRange LocateCodeElement( CodeElement codeType, DeclarationInfo declaration )
    {
      var visitor = new FindCodeElementVisitor( declaration.FullName, this.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase );
      if ( this.VisitCodeElement( codeType, visitor ) )
        return null;

      return visitor.CodeLocator.GetCodeLocation( visitor.CodeElement );
    }

    /// <summary>
    /// Visitor that records the matching element and its locator, then stops the walk by returning
    /// false.
    /// </summary>
    [Immutable]
    class FindCodeElementVisitor : ICodeElementVisitor
    {
      private readonly StringComparison stringComparison;
      private readonly string declarationName;

      public FindCodeElementVisitor( string declarationName, StringComparison stringComparison )
      {
        this.declarationName = declarationName;
        this.stringComparison = stringComparison;
      }

      [Reference]
      public CodeElement CodeElement { get; private set; }
      [Reference]
      public ICodeLocator CodeLocator { get; private set; }

      public bool VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator )
      {
        // Only the first match is kept, since returning false ends the traversal.
        if ( string.Equals( codeElementName, this.declarationName, this.stringComparison ) )
        {
          this.CodeElement = codeElement;
          this.CodeLocator = codeLocator;
          return false;
        }

        return true;
      }

      /// <summary>
      /// A hidden member is matched by its own name but records its parent element and locator, so
      /// the located range is the parent's.
      /// </summary>
      public bool VisitHiddenCodeElement( string codeElementName, string parentCodeElementName, CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
      {
        return this.VisitCodeElement( codeElementName, parentCodeElement, semantic, parentCodeLocator );
      }
    }

    /// <summary>
    /// Dispatches on element kind, and any false from a visitor or helper is returned at once, so a
    /// stop travels up through every level. Import statements, parameters and attributes are
    /// skipped, and unknown kinds are traced and skipped. Types ignore parentName; their own full
    /// name becomes the parent name of their members.
    /// </summary>
    private bool VisitCodeElement( CodeElement codeElement, string parentName, ICodeElementVisitor activator )
    {
      switch ( codeElement.Kind )
      {
        case vsCMElement.vsCMElementDelegate:
          // Delegates are reported by FullName and their children are not visited.
          if ( !activator.VisitCodeElement( codeElement.FullName, codeElement, null, DefaultCodeLocator ) )
            return false;
          return true;
        case vsCMElement.vsCMElementClass:
        case vsCMElement.vsCMElementInterface:
        case vsCMElement.vsCMElementEnum:
        case vsCMElement.vsCMElementStruct:
        case vsCMElement.vsCMElementModule:
          if ( !this.VisitCodeType( (CodeType) codeElement, activator ) )
            return false;
          return true;
        case vsCMElement.vsCMElementImportStmt:
          break;
        case vsCMElement.vsCMElementParameter:
          break;
        case vsCMElement.vsCMElementAttribute:
          break;
        case vsCMElement.vsCMElementNamespace:
          if ( !this.VisitCodeNamespace( codeElement, activator ) )
            return false;
          break;
        case vsCMElement.vsCMElementEvent:
          if ( !this.VisitCodeEvent( (CodeEvent) codeElement, parentName, activator ) )
            return false;
          break;
        case vsCMElement.vsCMElementVariable:
          if ( !this.VisitCodeVariable( (CodeVariable) codeElement, parentName, activator ) )
            return false;
          break;
        case vsCMElement.vsCMElementProperty:
          if ( !this.VisitCodeProperty( (CodeProperty) codeElement, parentName, activator ) )
            return false;
          break;
        case vsCMElement.vsCMElementFunction:
          if ( !this.VisitCodeFunction( (CodeFunction2) codeElement, parentName, activator ) )
            return false;
          break;
        default:
          TraceUtility.TraceWarning( "Unknown element kind: {0}.", codeElement.Kind );
          break;
      }
      return true;
    }

    private bool VisitCodeNamespace( CodeElement codeElement, ICodeElementVisitor activator )
    {
      // Children get the namespace's full name as their parent name.
      foreach ( CodeElement child in codeElement.Children.GetSafeEnumerable() )
      {
        try
        {
          if ( !this.VisitCodeElement( child, codeElement.FullName, activator ) )
            return false;
        }
        catch ( TransientCodeModelException ex )
        {
          // A transient code-model failure on one child is traced, and the walk goes on with the
          // next child.
          TraceUtility.TraceError( ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString() );
        }
      }
      return true;
    }

    protected bool VisitCodeType( CodeType codeType, ICodeElementVisitor activator )
    {
      string fullName;
      // Reading FullName through COM can throw; returning false then ends the walk just as a
      // visitor stop does.
      try
      {
        fullName = codeType.FullName;
      }
      catch ( COMException )
      {
        return false;
      }
      // We need to replace what is returned by DTE in certain cases because it is inconsistent with the way we represent
      // member signatures.
      var fullNameReplaced = fullName.Replace( ", ", "," );

      // For example 'N.Pair<System.Int32, System.String>' becomes
      // 'N.Pair<System.Int32,System.String>', which is also the parent name given to the members.
      if ( !activator.VisitCodeElement( fullNameReplaced, (CodeElement) codeType, null, DefaultCodeLocator ) )
        return false;
      // Members are visited after the type itself; nested types come back to VisitCodeType through
      // VisitCodeElement.
      foreach ( CodeElement codeMember in codeType.Members.GetSafeEnumerable() )
      {
        try
        {
          if ( !this.VisitCodeElement( codeMember, fullNameReplaced, activator ) )
            return false;
        }
        catch ( TransientCodeModelException ex )
        {
          TraceUtility.TraceError( ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString() );
        }
      }
      return true;
    }

    /// <summary>
    /// Language-specific member visitors; VisitCodeElement passes on a false result from any of
    /// them as a stop.
    /// </summary>
    protected abstract bool VisitCodeEvent( CodeEvent codeEvent, string parentName, ICodeElementVisitor activator );
    protected abstract bool VisitCodeVariable( CodeVariable codeVariable, string parentName, ICodeElementVisitor activator );
    protected abstract bool VisitCodeProperty( CodeProperty codeProperty, string parentName, ICodeElementVisitor activator );
    protected abstract bool VisitCodeFunction( CodeFunction2 codeFunction, string parentName, ICodeElementVisitor activator );

    /// <summary>
    /// Keywords written before ref and out parameters by AppendParameters.
    /// </summary>
    protected abstract string ParamKeywordOutName { get; }
    protected abstract string ParamKeywordRefName { get; }
    /// <summary>
    /// Flat list of source/target pairs read by TranslateName.
    /// </summary>
    protected abstract IList<string> PropertyNameTranslations { get; }
    public abstract void BuildClassViewName( StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options );

    public abstract void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options );

    public abstract void BuildClassViewName( StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options );

    public abstract void BuildClassViewName( StringBuilder stringBuilder, EventDeclarationInfo property, ClassViewNameOptions options );

    public abstract void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options );
    public abstract void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options );
    public abstract void BuildClassViewName( StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options );

    public abstract void BuildClassViewName( StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options );

    /// <summary>
    /// Copies typeName piece by piece, splitting at typeNameTokens. Each piece is replaced by its
    /// alias unless IgnoreTypeAliases is set, otherwise written whole or, with IgnoreNamespaces, as
    /// the short name from NameUtils.SplitDottedName. With options None and an alias table mapping
    /// System.Int32 to int, 'List&lt;System.Int32&gt;' yields 'List', '&lt;', 'int', '&gt;', giving
    /// 'List&lt;int&gt;'.
    /// </summary>
    protected void BuildClassViewTypeName( StringBuilder stringBuilder, string typeName, ClassViewNameOptions options,
                                           ImmutableDictionary<string, string> typeAliases )
    {
      var firstIndex = 0;
      var lastIndex = 0;
      while ( firstIndex < typeName.Length )
      {
        // A result of -1 means no separator is left: the rest of the string is the last piece, and
        // '\0' marks that nothing follows it.
        firstIndex = typeName.IndexOfAny( typeNameTokens, firstIndex );
        char separatorCharacter;
        if ( firstIndex < 0 )
        {
          firstIndex = typeName.Length;
          separatorCharacter = '\0';
        }
        else
        {
          separatorCharacter = typeName[ firstIndex ];
        }

        var skipSeparator = false;
        // When RemoveSpace drops a space, the text since the previous separator is dropped with
        // it; after a comma that text is empty, so 'A, B' becomes 'A,B'.
        if ( separatorCharacter == ' ' &&
            ( options & ClassViewNameOptions.RemoveSpace ) != 0 )
          skipSeparator = true;


        if ( !skipSeparator )
        {
          // Adjacent separators such as ']]' give an empty piece here.
          var typeNameComponent = typeName.Substring( lastIndex, firstIndex - lastIndex );
          var replacedByAlias = false;
          string alias;
          if ( ( options & ClassViewNameOptions.IgnoreTypeAliases ) == 0 &&
               typeAliases.TryGetValue( typeNameComponent, out alias ) )
          {
            stringBuilder.Append( alias );
            replacedByAlias = true;
          }
          if ( !replacedByAlias )
          {
            if ( ( options & ClassViewNameOptions.IgnoreNamespaces ) == 0 )
            {
              stringBuilder.Append( typeNameComponent );
            }
            else
            {
              string shortName, outerScope;
              NameUtils.SplitDottedName( typeNameComponent, out outerScope, out shortName );
              stringBuilder.Append( shortName );
            }
          }
          // With SpaceAfterGenericParameter a comma is written as ', '; the '\0' end marker is
          // never written.
          if ( separatorCharacter == ','
            && ( options & ClassViewNameOptions.SpaceAfterGenericParameter ) != 0 )
          {
            stringBuilder.Append( ", " );
          }
          else if ( separatorCharacter != '\0' )
          {
            stringBuilder.Append( separatorCharacter );
          }
        }
        // Moves past the separator, so after the final piece firstIndex exceeds the length and the
        // loop ends; an empty typeName appends nothing.
        firstIndex++;
        lastIndex = firstIndex;
      }

    }

    /// <summary>
    /// Writes the getter's parameter types in parentheses only when the property has a getter that
    /// takes parameters; otherwise nothing is appended.
    /// </summary>
    protected void AppendParameters( StringBuilder result, CodeProperty codeProperty )
    {
      if ( codeProperty.Getter != null && codeProperty.Getter.Parameters.GetSafeCount() > 0 )
      {
        result.Append( '(' );
        this.AppendParameters( result, codeProperty.Getter.Parameters );
        result.Append( ')' );
      }
    }

    /// <summary>
    /// Writes '(' and ')' around the parameter types when there are parameters or an extra
    /// argument, with the extra text last, after ', ' if parameters precede it. One System.Int32
    /// parameter plus extra 'x' gives '(System.Int32, x)'; with neither, not even '()' is appended.
    /// </summary>
    protected void AppendParameters( StringBuilder result, CodeFunction2 codeFunction, string additionalArg )
    {
      if ( codeFunction.Parameters.GetSafeCount() > 0 ||
          !String.IsNullOrEmpty( additionalArg ) )
      {
        result.Append( "(" );
        var countParameters = this.AppendParameters( result, codeFunction.Parameters );
        if ( !String.IsNullOrEmpty( additionalArg ) )
        {
          if ( countParameters > 0 )
          {
            result.Append( ", " );
          }
          result.Append( additionalArg );
        }
        result.Append( ")" );
      }
    }

    /// <summary>
    /// Writes parameter types separated by ', ', each prefixed by the language's ref or out keyword
    /// where that applies, and returns how many were written; a null or empty list gives 0.
    /// Parameter names are not written.
    /// </summary>
    private int AppendParameters( StringBuilder result, CodeElements codeParameters )
    {
      var count = 0;
      if ( codeParameters != null &&
          codeParameters.GetSafeCount() > 0 )
      {
        foreach ( var codeParameter in codeParameters.GetSafeEnumerable<CodeParameter2>() )
        {
          if ( count > 0 )
          {
            result.Append( ", " );
          }
          var paramKind = codeParameter.GetParameterKindSafe();
          switch ( paramKind )
          {
            case vsCMParameterKind.vsCMParameterKindRef:
              result.Append( this.ParamKeywordRefName ).Append( " " );
              break;
            case vsCMParameterKind.vsCMParameterKindOut:
              result.Append( this.ParamKeywordOutName ).Append( " " );
              break;
          }
          // A type with no full name falls back to its display string, reformatted with the
          // reverse alias table and default options.
          if ( String.IsNullOrEmpty( codeParameter.GetTypeSafe().AsFullName ) )
          {
            this.BuildClassViewTypeName( result, codeParameter.GetTypeSafe().AsString, ClassViewNameOptions.None, this.ReverseTypeAliases );
          }
          else
          {
            result.Append( codeParameter.GetTypeSafe().AsFullName );
          }
          count++;
        }
      }
      return count;
    }

    /// <summary>
    /// Adds to interfaceList each interface reachable from a class, struct or interface whose full
    /// name ends with interfaceEndString; any other parent adds nothing. Bases are searched whether
    /// or not an interface matched, and the list is not deduplicated, so an interface reached along
    /// two paths is added twice.
    /// </summary>
    protected static void PopulateInterfaceImplementationsRecursive( object parent, string interfaceEndString, List<CodeInterface2> interfaceList )
    {
      CodeElements ifList = null;
      if ( parent is CodeClass2 )
      {
        ifList = ( parent as CodeClass2 ).ImplementedInterfaces;
      }
      else if ( parent is CodeStruct2 )
      {
        ifList = ( parent as CodeStruct2 ).ImplementedInterfaces;
      }
      else if ( parent is CodeInterface2 )
      {
        ifList = ( parent as CodeInterface2 ).Bases;
      }
      if ( ifList != null && ifList.GetSafeCount() > 0 )
      {
        foreach ( CodeElement cre in ifList.GetSafeEnumerable() )
        {
          try
          {
            var ifDef = cre as CodeInterface2;
            // Entries that are not CodeInterface2 are skipped, together with anything they
            // inherit.
            if ( ifDef == null )
              continue;

            if ( ifDef.FullName.EndsWith( interfaceEndString ) )
            {
              interfaceList.Add( ifDef );
            }

            PopulateInterfaceImplementationsRecursive( ifDef, interfaceEndString, interfaceList );
          }
          catch ( TransientCodeModelException ex )
          {
            // A transient failure on one interface is traced, and the remaining interfaces are
            // still examined.
            TraceUtility.TraceError( ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString() );
          }
        }
      }
    }

    /// <summary>
    /// Reads nameTranslator as pairs, source at even and target at odd indexes; the inner increment
    /// plus the loop's own step moves two places per round. For [A, B, C, D] and name C, round one
    /// reads A at 0, round two reads C at 2 and returns D at 3. Matching is ordinal and
    /// case-sensitive, and every source needs a following target.
    /// </summary>
    private static string TranslateName( string name, IList<string> nameTranslator, out bool applied )
    {
      if ( nameTranslator == null || nameTranslator.Count == 0 )
      {
        applied = false;
        return name;
      }
      for ( var translationIndex = 0; translationIndex < nameTranslator.Count; translationIndex++ )
      {
        var translationSource = nameTranslator[ translationIndex++ ];
        if ( name == translationSource )
        {
          applied = true;
          return nameTranslator[ translationIndex ];
        }
      }
      applied = false;
      return name;
    }

    /// <summary>
    /// Appends the prefix and the translated name only when a translation matched; on false nothing
    /// is appended, and the caller must write the original name itself.
    /// </summary>
    protected bool TranslatePropertyName( StringBuilder result, string prefix, string name )
    {
      bool nameTranslated;
      var translatedName = TranslateName( name, this.PropertyNameTranslations, out nameTranslated );
      if ( nameTranslated )
      {
        if ( !string.IsNullOrEmpty( prefix ) )
          result.Append( prefix );
        result.Append( translatedName );
      }
      return nameTranslated;
    }

    public string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options )
    {
      // 128 is only the starting capacity; the builder grows as needed.
      var stringBuilder = new StringBuilder( 128 );
      this.BuildClassViewName( stringBuilder, declaration, options );
      return stringBuilder.ToString();
    }

    /// <summary>
    /// By default the declaration's own kind is kept; a subclass can override this to report
    /// another kind for display.
    /// </summary>
    public virtual DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
    {
      return declaration.Kind;
    }

    /// <summary>
    /// Routes to the overload for declaration.Kind, so the runtime type must match that kind or the
    /// cast throws InvalidCastException.
    /// </summary>
    public void BuildClassViewName( StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options )
    {
      switch ( declaration.Kind )
      {
        case DeclarationKind.Accessor:
          this.BuildClassViewName( stringBuilder, (AccessorDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Constructor:
          this.BuildClassViewName( stringBuilder, (ConstructorDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Property:
          this.BuildClassViewName( stringBuilder, (PropertyDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Event:
          this.BuildClassViewName( stringBuilder, (EventDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Method:
          this.BuildClassViewName( stringBuilder, (MethodDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Type:
          this.BuildClassViewName( stringBuilder, (TypeDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Field:
          this.BuildClassViewName( stringBuilder, (FieldDeclarationInfo) declaration, options );
          break;
        case DeclarationKind.Parameter:
          // A parameter is named as its parent method's class-view name, then a dot, then the
          // parameter name.
          var parameterDeclaration = (ParameterDeclarationInfo) declaration;
          this.BuildClassViewName( stringBuilder, parameterDeclaration.ParentMethod, options );
          stringBuilder.Append( '.' );
          stringBuilder.Append( parameterDeclaration.ParameterName );
          break;
        case DeclarationKind.Operator:
          this.BuildClassViewName( stringBuilder, (OperatorDeclarationInfo) declaration, options );
          break;
        default:
          // Kinds without an overload fall back to the declaration's FullName.
          stringBuilder.Append( declaration.FullName );
          break;
      }
    }

    public abstract bool IsGeneratedFile( string filePath );

  }
}
