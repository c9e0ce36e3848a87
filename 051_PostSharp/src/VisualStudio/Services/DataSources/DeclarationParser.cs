/*
 * Parses declaration id strings into DeclarationInfo objects. Each string starts with a one-letter
 * kind (A, T, M, R, F, P, E) followed by a colon. ParseDeclaration first runs the string through
 * an overridable resolve hook, then splits off the kind and sends the rest to a kind-specific
 * parser. Member parsers split off an optional "[assembly]" prefix, find the declaring type at the
 * last "::", separate an interface qualifier, and build the type and its assembly. Types and
 * assemblies go through a per-instance cache keyed by kind and string, so equal names share one
 * object. Method ids can also become constructors, operators or accessors, and accessors create
 * their property or event as well. Subclasses supply the default assembly and the location text
 * used in error messages. They must call CreateCache before any parse, because the cache is
 * dereferenced without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
  /// <summary>
  /// Converts a string such as "T:AssemblyName::NamespaceName.TypeName" to a
  /// <see cref="DeclarationInfo"/> object. Not all XML element id's are supported (only those we need).
  /// </summary>
  internal abstract class DeclarationParser
  {
    /// <summary>
    /// Tells to the parser what method parameters can be encountered.
    /// </summary>
    private static readonly char[] parseMethodParameterTokens = new char[] {',', '<', '>', ')'};

    /// <summary>
    /// Declaration cache. This improves a lot the performance of declaration enumeration. 
    /// </summary>
    private Dictionary<CacheKey, DeclarationInfo> parseCache;

    /// <summary>
    /// ParseMethod treats any method whose name starts with one of these prefixes as an accessor,
    /// and the rest of the name is taken as the property or event name. For example, "set_Item"
    /// gives Set and "Item", and "remove_Click" gives Remove and "Click".
    /// </summary>
    private static readonly Dictionary<string, AccessorSemantic> accessors = new Dictionary<string, AccessorSemantic>
      {
        { "get_", AccessorSemantic.Get },
        { "set_", AccessorSemantic.Set },
        { "add_", AccessorSemantic.Add },
        { "remove_", AccessorSemantic.Remove }
      };

    /// <summary>
    /// Maps the name of each OperatorSemantic member to its value. ParseMethod compares these names
    /// with the text that follows "op_".
    /// </summary>
    private static readonly Dictionary<string, OperatorSemantic> operators = new Dictionary<string, OperatorSemantic>();

    static DeclarationParser()
    {
      // Runs once per AppDomain. Dictionary.Add would throw if two enum values produced the same
      // ToString name.
      foreach ( object value in Enum.GetValues( typeof(OperatorSemantic) ) )
      {
        operators.Add( value.ToString(), (OperatorSemantic) value );
      }
    }

    /// <summary>
    /// Text inserted into every FormatException message to say where the bad declaration came from.
    /// </summary>
    protected abstract string GetCurrentLocation();

    /// <summary>
    /// Assembly assigned to types and members whose id has no leading "[assembly]" part.
    /// </summary>
    protected abstract string GetDefaultAssemblyName();

    /// <summary>
    /// Cache key made of a kind and a string, so the same string can be cached separately under
    /// different kinds. For example, ParseDeclaration stores the whole "M:..." id under Any, while
    /// ParseType stores the bare type name under Type.
    /// </summary>
    private struct CacheKey
    {
      private readonly DeclarationKind declarationKind;
      private readonly string declaration;

      public CacheKey( DeclarationKind declarationKind, string declaration )
      {
        this.declarationKind = declarationKind;
        this.declaration = declaration;
      }

      public override bool Equals( object obj )
      {
        CacheKey another = (CacheKey) obj;
        return another.declarationKind == this.declarationKind && another.declaration == this.declaration;
      }

      public override int GetHashCode()
      {
        // The hash uses only the string, so keys that differ only in kind land in the same bucket
        // and are told apart by Equals.
        return this.declaration.GetHashCode();
      }
    }

    /// <summary>
    /// Hook for subclasses to rewrite an id before parsing. Returning null makes ParseDeclaration
    /// return null without touching the cache.
    /// </summary>
    protected virtual string ResolveDeclarationString( string declarationStr )
    {
      return declarationStr;
    }

    protected void CreateCache()
    {
      // Replaces any existing cache with a new empty one with room for 1024 entries.
      this.parseCache = new Dictionary<CacheKey, DeclarationInfo>( 1024 );
    }

    /// <summary>
    /// Deletes the declaration cache (not necessary usually, but VS users may want to).
    /// </summary>
    protected void ClearCache()
    {
      // After this, CreateCache must run again before the next parse, because every lookup uses
      // parseCache directly.
      this.parseCache = null;
    }

    private void SplitTypeAndMember( string fullName, out string typeName, out string memberName )
    {
      // Uses the last "::" so only the final member name is split off. For example, "Ns.Type::Run"
      // gives type "Ns.Type" and member "Run". A name without "::" throws FormatException.
      int lastIndexOfColonColon = fullName.LastIndexOf( "::" );
      if ( lastIndexOfColonColon < 0 )
      {
        throw new FormatException( string.Format( "Invalid declaration name in {0} .", this.GetCurrentLocation() ) );
      }

      typeName = fullName.Substring( 0, lastIndexOfColonColon );
      memberName = fullName.Substring( lastIndexOfColonColon + 2 );
    }

    /// <summary>
    /// Normalizes a declaration name, simplifying assembly qualifiers and converting it to a compact syntax.
    /// </summary>
    /// <param name="name">Declaration name.</param>
    /// <returns>Normalized declaration name.</returns>
    private static string Normalize( string name )
    {
      // Example: "Ns.Outer+Inner::Run()" becomes "Ns.Outer+Inner.Run()", then
      // "Ns.Outer.Inner.Run()", and then "Ns.Outer.Inner.Run" once the empty parameter list is
      // removed. Bracketed assembly qualifiers are stripped last.
      name = name.Replace( "::", "." ).Replace( '+', '.' ).Replace( '#', '.' );
      if ( name.EndsWith( "()" ) )
        name = name.Substring( 0, name.Length - 2 );
      return RemoveAssemblyQualifiers( name );
    }

    protected DeclarationInfo ParseDeclaration( string declarationStr )
    {
      string resolvedDeclarationStr = this.ResolveDeclarationString( declarationStr );

      if ( resolvedDeclarationStr == null )
        return null;

      // The whole resolved id, prefix included, is cached under kind Any. A repeated id returns
      // the same object even for kinds such as fields and methods, which are not cached by their
      // own kind.
      CacheKey cacheKey = new CacheKey( DeclarationKind.Any, resolvedDeclarationStr );

      DeclarationInfo result;
      if ( this.parseCache.TryGetValue( cacheKey, out result ) )
        return result;


      // Braces become angle brackets, so the parameter scanner and Normalize only have to handle
      // "<" and ">". For example, "Ns.List{Ns.A}" becomes "Ns.List<Ns.A>".
      string declaration = resolvedDeclarationStr.Replace( '{', '<' ).Replace( '}', '>' );
      // Only the first colon separates the kind, so "T:Ns.Type::Member" gives the kind "T" and the
      // data "Ns.Type::Member", with the "::" left intact.
      int colonIndex = declaration.IndexOf( ':' );
      string specifier;
      string dataStr;
      // A string with no colon is treated entirely as the kind, and its data becomes null.
      if ( colonIndex < 0 )
      {
        specifier = declaration;
        dataStr = null;
      }
      else
      {
        specifier = declaration.Substring( 0, colonIndex );
        dataStr = declaration.Substring( colonIndex + 1 );
      }

      switch ( specifier )
      {
        case "A": result = this.ParseAssembly( dataStr ); break;
        case "T": result = this.ParseType( dataStr ); break;
        case "M": result = this.ParseMethod( dataStr ); break;
        // "R" ids name a method parameter, written as a method id followed by "@" and the
        // parameter name, and are handled by ParseParameter.
        case "R": result = this.ParseParameter( dataStr ); break;
        
        case "F": result = this.ParseField( dataStr ); break;
        case "P": result = this.ParseProperty( dataStr ); break;
        case "E": result = this.ParseEvent( dataStr ); break;

        default:
          // Unknown kinds throw before anything is cached, so a failed id leaves no trace in the
          // cache.
          throw new FormatException( string.Format( "Invalid declaration kind in {0}.", this.GetCurrentLocation() ) );
      }

      // Cache

      this.parseCache.Add( cacheKey, result );
      return result;
    }

    #region Cache Support

    /// <summary>
    /// Returns null when the key is absent. The kind in the key keeps entries of one kind apart
    /// from others, so the cast gets the type that ParseType or ParseAssembly stored.
    /// </summary>
    private T GetCachedDeclaration<T>(CacheKey cacheKey)
       where T : DeclarationInfo
    {
      DeclarationInfo result;
      if (this.parseCache.TryGetValue(cacheKey, out result))
        return (T)result;
      else
        return default(T);
    }

    #endregion
    
    
    /// <summary>
    /// The assembly name is used exactly as given, and one AssemblyDeclarationInfo exists per
    /// distinct name for the life of the cache.
    /// </summary>
    private AssemblyDeclarationInfo ParseAssembly(string assemblyName)
    {
      CacheKey cacheKey = new CacheKey(DeclarationKind.Assembly, assemblyName);
      AssemblyDeclarationInfo result = this.GetCachedDeclaration<AssemblyDeclarationInfo>(cacheKey);
      
      if (result == null)
      {
        result = new AssemblyDeclarationInfo(assemblyName);
        this.parseCache.Add(cacheKey, result);
      }
      return result;
    }

    private DeclarationInfo ParseEvent( string memberFullName )
    {
      // The key holds the raw data string, including any "[assembly]" prefix and '#' characters,
      // so two spellings of the same event produce two objects.
      CacheKey cacheKey = new CacheKey( DeclarationKind.Event, memberFullName );
      DeclarationInfo result;
      if ( !this.parseCache.TryGetValue( cacheKey, out result ) )
      {
        string normalizedFullName;
        TypeDeclarationInfo declaringType;
        string memberName;
        string interfaceName;

        this.ParseMember( memberFullName, out normalizedFullName, out declaringType, out memberName, out interfaceName );
        result = new EventDeclarationInfo( normalizedFullName, memberName, interfaceName, declaringType );
        this.parseCache.Add( cacheKey, result );
      }
      return result;
    }

    private DeclarationInfo ParseProperty( string memberFullName )
    {
      CacheKey cacheKey = new CacheKey( DeclarationKind.Property, memberFullName );
      DeclarationInfo result;
      if ( !this.parseCache.TryGetValue( cacheKey, out result ) )
      {
        string propertyFullName, propertyName, interfaceName;
        TypeDeclarationInfo declaringType;
        List<string> parameterTypeNames, normalizedParameterListNames;

        // Properties are parsed like methods so that indexer parameters become part of the
        // declaration. Only the normalized parameter names are kept.
        this.ParseParametrizedMember( memberFullName, out propertyFullName, out propertyName, out interfaceName, out declaringType,
                                      out parameterTypeNames, out normalizedParameterListNames );

        result = new PropertyDeclarationInfo( propertyFullName, propertyName, interfaceName,
                                              normalizedParameterListNames.ToArray(), 
                                              declaringType );
        this.parseCache.Add( cacheKey, result );
      }
      return result;
    }

    /// <summary>
    /// Example: "[Asm]Ns.Type::IFoo#Bar" gives the assembly "Asm" and the type "Ns.Type". The
    /// member part "IFoo#Bar" becomes "IFoo.Bar" before NameUtils.SplitDottedName separates the
    /// interface qualifier from the member name.
    /// </summary>
    private void ParseMember( string fullName, out string normalizedFullName, out TypeDeclarationInfo declaringType, out string memberName, out string interfaceName )
    {
      string assemblyName, fullNameWithoutAssembly;
      this.ParseAssemblyName( fullName, out assemblyName, out fullNameWithoutAssembly );
      string typeName;

      this.SplitTypeAndMember( fullNameWithoutAssembly, out typeName, out memberName );

      memberName = memberName.Replace( '#', '.' );

      NameUtils.SplitDottedName(memberName, out interfaceName, out memberName);

      declaringType = this.ParseType( assemblyName, typeName );
      // The normalized name is built from the full input, so "[Asm]Ns.Type::Bar" becomes
      // "Ns.Type.Bar" once the bracketed assembly is removed.
      normalizedFullName = Normalize( fullName );
    }


    /// <summary>
    /// Fields have no cache entry of their own kind, so they are only reused through the Any entry
    /// that ParseDeclaration adds.
    /// </summary>
    private DeclarationInfo ParseField( string memberFullName )
    {
      string normalizedFullName;
      TypeDeclarationInfo declaringType;
      string memberName;
      string interfaceName;

      this.ParseMember( memberFullName, out normalizedFullName, out declaringType, out memberName, out interfaceName );

      return new FieldDeclarationInfo( normalizedFullName, memberName, declaringType );

    }

    /// <summary>
    /// Methods are not cached by kind either. ParseParameter calls this directly, so every
    /// parameter id creates a new method object.
    /// </summary>
    private MethodDeclarationInfo ParseMethod( string memberFullName )
    {
      string normalizedFullName, methodName, interfaceName;
      TypeDeclarationInfo declaringType;
      List<string> parameterTypeNames, normalizedParameterListNames;

      this.ParseParametrizedMember( memberFullName, out normalizedFullName, out methodName, out interfaceName, out declaringType,
                                    out parameterTypeNames, out normalizedParameterListNames );

      // ".ctor" is an instance constructor and ".cctor" a static one. The boolean passed to
      // ConstructorDeclarationInfo says which it is.
      if ( methodName == ".ctor" )
      {
        return new ConstructorDeclarationInfo( normalizedFullName, methodName,
                                               normalizedParameterListNames.ToArray(), false, declaringType );
      }
      else if ( methodName == ".cctor" )
      {
        return new ConstructorDeclarationInfo( normalizedFullName, methodName,
                                               normalizedParameterListNames.ToArray(), true, declaringType );
      } 
      else if ( methodName.StartsWith( "op_" ) )
      {
        // For example, "op_Implicit" leaves "Implicit", which is then looked up among the
        // OperatorSemantic names.
        string opName = methodName.Substring( 3 );

        foreach ( KeyValuePair<string, OperatorSemantic> pair in operators )
        {
          // A conversion operator needs a target type after '~'. For example,
          // "Ns.T.op_Name(Ns.A)~Ns.B" gives the target "Ns.B". Without '~', conversion entries are
          // skipped, and a name that matches nothing falls through to a plain method.
          bool conversion = (pair.Value & OperatorSemantic.ConversionFlag) != 0;
          string toTypeName = null; 
          
          if (conversion)
          {
            int index = normalizedFullName.IndexOf( '~' );
            if (index > 0)
              toTypeName          = Normalize(normalizedFullName.Substring(index + 1));
            else
              continue; // the name is incomplete; skip.
          }

          if ( opName == pair.Key )
          {
            return new OperatorDeclarationInfo( normalizedFullName, methodName, interfaceName,
                                                normalizedParameterListNames.ToArray(), declaringType,
                                                pair.Value, toTypeName );
          }
        }


      }
      else
      {
        // Checked in the dictionary's enumeration order. The first prefix that matches decides the
        // accessor kind.
        foreach ( KeyValuePair<string, AccessorSemantic> pair in accessors )
        {
          if ( methodName.StartsWith( pair.Key ) )
          {
            AccessorSemantic semantic = pair.Value;
            // The associated member name is whatever follows the prefix. For example, "get_Count"
            // gives "Count".
            string associatedMemberName = methodName.Substring( pair.Key.Length );

            DeclarationKind associatedKind;
            int associatedParameterCount;

            // The last parameter of a setter or an add/remove accessor is the value or handler, so
            // it is dropped from the associated member's signature. A getter keeps all of its
            // parameters, which is how indexers keep their index types.
            switch ( semantic )
            {
              case AccessorSemantic.Add:
              case AccessorSemantic.Remove:
                associatedKind = DeclarationKind.Event;
                associatedParameterCount = 1;
                break;

              case AccessorSemantic.Set:
                associatedKind = DeclarationKind.Property;
                associatedParameterCount = 1;
                break;

              case AccessorSemantic.Get:
                associatedKind = DeclarationKind.Property;
                associatedParameterCount = 0;
                break;

              default:
                throw new ApplicationException( "Unexpected semantic." );
            }


            string associatedParameters = "";
            // Example: "set_Item(System.Int32,System.String)" drops one parameter and gives
            // "(System.Int32)". "get_Name" with no parameters leaves the list empty, and then no
            // parentheses are added.
            if ( parameterTypeNames.Count - associatedParameterCount > 0 )
            {
              associatedParameters = "(" +
                                     string.Join( ",", parameterTypeNames.ToArray(),
                                                  0, parameterTypeNames.Count - associatedParameterCount ) +
                                     ")";
            }

            // Builds the declaring type's FullName, then "::", the optional interface and ".", the
            // member name and the parameters. This string is the cache key, so every accessor of
            // one property or event shares one object.
            string associatedFullName = declaringType.FullName + "::";
            if ( !string.IsNullOrEmpty( interfaceName ) )
              associatedFullName += interfaceName + ".";
            associatedFullName += associatedMemberName + associatedParameters;

            MemberDeclarationInfo associatedMember;

            if ( associatedKind == DeclarationKind.Event )
            {
              associatedMember = (MemberDeclarationInfo) this.GetEvent( associatedFullName, declaringType, associatedMemberName, interfaceName );
            }
            else
            {
              // Copies only the leading normalized parameter names, using the same count that was
              // used for associatedParameters.
              string[] associatedParameterNames = new string[normalizedParameterListNames.Count - associatedParameterCount];
              normalizedParameterListNames.CopyTo( 0, associatedParameterNames, 0, associatedParameterNames.Length );

              associatedMember = (MemberDeclarationInfo) this.GetProperty( associatedFullName, declaringType, associatedMemberName,
                                                                           interfaceName, associatedParameterNames );
            }

            AccessorDeclarationInfo result =
              new AccessorDeclarationInfo( normalizedFullName, methodName, interfaceName,
                                           normalizedParameterListNames.ToArray(), associatedMember, declaringType,
                                           semantic );
            return result;
          }
        }
      }

      // Used for ordinary methods, and also for "op_" names that match no operator.
      return new MethodDeclarationInfo( DeclarationKind.Method, normalizedFullName, methodName, interfaceName, normalizedParameterListNames.ToArray(), declaringType );
      
    }


    /// <summary>
    /// Reads the parameter list up to the first ')' and splits it on commas that are outside
    /// "&lt;...&gt;". The nesting counter keeps generic arguments together. For example,
    /// "Ns.T::M(Ns.Map&lt;Ns.A,Ns.B&gt;,System.Int32)" gives "Ns.Map&lt;Ns.A,Ns.B&gt;" and
    /// "System.Int32".
    /// </summary>
    private void ParseParametrizedMember( string fullName, out string normalizedFullName, out string memberName, out string interfaceName, out TypeDeclarationInfo declaringType, out List<string> parameterTypeNames, out List<string> normalizedParameterTypeNames )
    {
      parameterTypeNames = new List<string>();
      normalizedParameterTypeNames = new List<string>();

      int indexOfParenthesis = fullName.IndexOf( '(' );

      

      // A member without parentheses has empty parameter lists, and its whole name is passed to
      // ParseMember.
      if ( indexOfParenthesis < 0 )
      {
        memberName = fullName;
      }
      else
      {
        memberName = fullName.Substring( 0, indexOfParenthesis );

        int i = indexOfParenthesis + 1;
        int lastIndexOfComma = i;
        int nestingLevel = 0;

        for ( ; i < fullName.Length; i++ )
        {
          // IndexOfAny jumps to the next separator, and the loop's i++ then steps past it. If no
          // ')' is found before the end, the result is -1 and a FormatException is thrown.
          i = fullName.IndexOfAny( parseMethodParameterTokens, i );
          if ( i < 0 )
            throw new FormatException( string.Format( "Invalid declaration name in {0}.",
                                                      this.GetCurrentLocation() ) );

          switch ( fullName[i] )
          {
            case ',':
            case ')':
              if ( nestingLevel == 0 )
              {
                string parameterType = fullName.Substring( lastIndexOfComma, i - lastIndexOfComma ).Trim();
                // Empty segments are skipped, so "()" gives no parameters instead of one empty
                // name.
                if ( parameterType.Length > 0 )
                {
                  parameterTypeNames.Add( parameterType );
                  normalizedParameterTypeNames.Add( Normalize( parameterType ) );
                }
                lastIndexOfComma = i + 1;
              }
              // Nothing particular to do when the nesting level > 0.

              if ( fullName[i] == ')' )
              {
                // Setting i to the length ends the loop, so anything after ')' (such as a "~Type"
                // conversion suffix) is not read as a parameter.
                i = fullName.Length; // Closing parenthesis - exit the loop.
              }
              break;

            case '<':
              nestingLevel++;
              break;

            case '>':
              nestingLevel--;
              break;

            default:
              throw new FormatException( string.Format( "Invalid declaration name in file {0}.",
                                                        this.GetCurrentLocation() ) );
          }
        }
      }

      string typeName;

      // ParseMember receives the name without parameters. The normalized name it returns is
      // replaced on the next line by one built from the full string, parameters included.
      this.ParseMember( memberName, out typeName, out declaringType, out memberName, out interfaceName );
      normalizedFullName = Normalize( fullName );
    }

    /// <summary>
    /// Removes the ".NET assembly name" part of a type name.
    /// </summary>
    /// <param name="typeName">A .NET type name, possibly including assembly references.</param>
    /// <returns>A .NET type name without any assembly reference.</returns>
    private static string RemoveAssemblyQualifiers(string typeName)
    {
      // Names without '[' are returned unchanged, which avoids building a string for the common
      // case.
      if (!typeName.Contains("["))
      {
        return typeName;
      }

      StringBuilder stringBuilder = new StringBuilder(typeName.Length);
      int index = 0;
      int leftIndex;
      // Drops every "[...]" group but keeps an empty "[]" array marker. For example,
      // "Ns.List<[Asm]Ns.A>[]" becomes "Ns.List<Ns.A>[]". If a '[' is never closed, the input is
      // returned unchanged.
      while (index < typeName.Length && (leftIndex = typeName.IndexOf('[', index)) >= 0)
      {
        stringBuilder.Append(typeName.Substring(index, leftIndex - index));
        int rightIndex = typeName.IndexOf(']', leftIndex);
        if (rightIndex < 0)
        {
          return typeName;
        }
        else
        {
          if (rightIndex == leftIndex + 1)
          {
            // This is an array specification.
            stringBuilder.Append("[]");
          }
        }

        index = rightIndex + 1;
      }

      if (index < typeName.Length)
      {
        stringBuilder.Append(typeName.Substring(index));
      }

      return stringBuilder.ToString();
    }

    private DeclarationInfo ParseParameter( string fullName )
    {
      // The last '@' splits the id. For example, "Ns.T::M(System.Int32)@value" gives the method id
      // "Ns.T::M(System.Int32)" and the parameter name "value".
      int atIndex = fullName.LastIndexOf( '@' );
      MethodDeclarationInfo method = this.ParseMethod( fullName.Substring( 0, atIndex ) );
      return new ParameterDeclarationInfo( Normalize( fullName ), fullName.Substring( atIndex + 1 ), method );
    }

    private void ParseAssemblyName( string fullName, out string assemblyName, out string nameWithoutAssembly )
    {
      // A leading "[Asm]" is taken as the assembly, so "[Asm]Ns.T" gives "Asm" and "Ns.T". Without
      // that prefix, the subclass's default assembly is used.
      if ( fullName[0] == '[' )
      {
        int index = fullName.IndexOf( ']' );
        if ( index < 0 )
          throw new FormatException( string.Format( "Invalid declaration name in file {0}.",
                                                    this.GetCurrentLocation() ) );
        assemblyName = fullName.Substring( 1, index - 1 );
        nameWithoutAssembly = fullName.Substring( index + 1 );
      }
      else
      {
        assemblyName = this.GetDefaultAssemblyName();
        nameWithoutAssembly = fullName;
      }
    }

    private DeclarationInfo ParseType( string typeName )
    {
      string assemblyName, nameWithoutAssembly;
      this.ParseAssemblyName( typeName, out assemblyName, out nameWithoutAssembly );
      return this.ParseType( assemblyName, nameWithoutAssembly );
    }

    private TypeDeclarationInfo ParseType( string assemblyName, string typeName )
    {
      // The key holds only the type name, not the assembly, so a given type name maps to one
      // object whichever assembly first asked for it.
      CacheKey cacheKey = new CacheKey( DeclarationKind.Type, typeName );

      TypeDeclarationInfo result = GetCachedDeclaration<TypeDeclarationInfo>(cacheKey);

      if ( result == null )
      {
        AssemblyDeclarationInfo assembly = this.ParseAssembly( assemblyName );

        string lastNamespace;
        string lastType;

        // NameUtils.SplitDottedName separates the namespace from the type's own name. Both the
        // full name and the short name are normalized, so nested-type '+' and '#' become dots.
        NameUtils.SplitDottedName( typeName, out lastNamespace, out lastType );

        result = new TypeDeclarationInfo( Normalize( typeName ),
                                          lastNamespace,
                                          Normalize(lastType),
                                          assembly );
        this.parseCache.Add( cacheKey, result );
      }
      return result;
    }

    private DeclarationInfo GetEvent( string eventFullName, TypeDeclarationInfo declaringType, string eventName,
                                      string interfaceName )
    {
      // Uses the same Event key kind as ParseEvent, so an accessor and an "E:" id share one object
      // only when their key strings are identical.
      CacheKey cacheKey = new CacheKey( DeclarationKind.Event, eventFullName );
      DeclarationInfo result;
      if ( !this.parseCache.TryGetValue( cacheKey, out result ) )
      {
        result = new EventDeclarationInfo( Normalize( eventFullName ), eventName, interfaceName, declaringType );
        this.parseCache.Add( cacheKey, result );
      }
      return result;
    }

    private DeclarationInfo GetProperty( string propertyFullName, TypeDeclarationInfo declaringType, string propertyName,
                                         string interfaceName, string[] parameters )
    {
      CacheKey cacheKey = new CacheKey( DeclarationKind.Property, propertyFullName );
      DeclarationInfo result;
      if ( !this.parseCache.TryGetValue( cacheKey, out result ) )
      {
        // Like GetEvent, this only creates the property when it is not cached. The parameter names
        // come from the accessor, without the value parameter.
        result = new PropertyDeclarationInfo( Normalize( propertyFullName ), propertyName, interfaceName, parameters,
                                              declaringType );
        this.parseCache.Add( cacheKey, result );
      }
      return result;
    }

  }
}
