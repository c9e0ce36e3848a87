/*
 * Builds a ProjectInfo for one project by streaming a symbol XML file and registering what it
 * finds in the shared SolutionInfo. Parse walks the file once. Evolution elements fill a rename
 * map, and each Class element descends through its Instance, Target and JoinPoint children,
 * creating or reusing aspect classes, instances and advices. Attribute strings first pass through
 * ResolveString, where "#key=value" defines a shortcut for later "#key" uses, and then through the
 * evolution map, so both must appear in the file before the entries that use them. Targets and
 * join points are also added to the solution's reference index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.DataSources.Symbols;

namespace PostSharp.VisualStudio.Services.DataSources
{
  static class XmlSymbolFileParser
  {
    /// <summary>
    /// Constructing Impl adds the new ProjectInfo to solution.Projects before any parsing, so the
    /// project is registered even when the file is missing.
    /// </summary>
    public static ProjectInfo Parse( SolutionInfo solution, string projectName,
      string assemblyName, string symbolFilePath )
    {
      Impl impl = new Impl( solution, projectName, assemblyName, symbolFilePath );
      impl.Parse();
      return impl.ProjectInfo;
    }


    class Impl : DeclarationParser
    {


      #region Constants

      /// <summary>
      /// Instance, Target and JoinPoint children are matched only in this namespace, while
      /// Evolution and Class are matched by local name alone.
      /// </summary>
      const string defaultXmlNamespace = "http://schemas.postsharp.org/2.0/symbols";

      #endregion

      #region State

      XmlTextReader reader;
      /// <summary>
      /// Maps a shortcut key to its declaration string. Entries are filled by "#key=value"
      /// attributes and read by "#key" attributes.
      /// </summary>
      Dictionary<string,string> shortcuts;
      /// <summary>
      /// Maps an evolved declaration string back to its earliest recorded source; see
      /// ReadEvolution.
      /// </summary>
      Dictionary<string,string> evolutionsInvertMapping;
      readonly string symbolFilePath;
      readonly string projectAssemblyName;

      #endregion

      #region Initialization

      public Impl ( SolutionInfo solutionInfo, string projectName,
        string assemblyName, string symbolFilePath )
      {
        this.symbolFilePath = symbolFilePath;
        this.projectAssemblyName = assemblyName;
        ProjectInfo = new ProjectInfo( solutionInfo, projectName );
        solutionInfo.Projects.Add( ProjectInfo );
      }

      #endregion


      #region Properties

      public ProjectInfo ProjectInfo { get; private set; }

      #endregion

      public void Parse()
      {
        // Clearing first means a re-parse keeps no entries from an earlier run. A missing file
        // leaves the project empty and raises no error.
        ProjectInfo.Clear();
        
        if ( File.Exists( symbolFilePath ) )
        {
          this.CreateCache();
          this.shortcuts = new Dictionary<string, string>( 1024 );
          this.evolutionsInvertMapping = new Dictionary<string, string>( 128 );

          using ( reader = new XmlTextReader( symbolFilePath ) )
          {
            // With no resolver, DTDs or external entities referenced by the file are not fetched.
            reader.XmlResolver = null;

            while ( reader.Read() )
            {
              switch ( reader.NodeType )
              {
                case XmlNodeType.Element:

                  // Only Evolution and Class elements are acted on here; ReadAspectClass walks the
                  // children of a Class itself.
                  switch ( reader.LocalName )
                  {
                    case "Evolution":
                      this.ReadEvolution();
                      break;

                    case "Class":
                      this.ReadAspectClass();
                      break;
                  }
                  break;

              }
            }
          }
        }

        // The evolution map is rebuilt on each Parse call, so it is dropped once parsing ends.
        ClearCache();
        this.evolutionsInvertMapping = null;


      }

      #region Reading

      void ReadEvolution()
      {
        string source = this.ResolveDeclarationString( reader.GetAttribute( "Source" ) );
        string target = this.ResolveDeclarationString( reader.GetAttribute( "Target" ) );

        if ( source == null )
          throw new FormatException( string.Format( "Missing @Source attribute at {0}, line {1}.", symbolFilePath, reader.LineNumber ) );

        if ( target == null )
          throw new FormatException( string.Format( "Missing @Target attribute at {0}, line {1}.", symbolFilePath, reader.LineNumber ) );

        // Source was already mapped by ResolveDeclarationString. So after Evolution A→B and then
        // B→C, B resolves to A and C is also stored as A, and every name in a chain points to its
        // first one.
        string oldSource;
        if ( this.evolutionsInvertMapping.TryGetValue( source, out oldSource ) )
        {
          this.evolutionsInvertMapping[target] = oldSource;
        }
        else
        {
          this.evolutionsInvertMapping[target] = source;
        }

      }

      void ReadAspectClass()
      {
        // A null result is reported as a missing attribute.
        DeclarationInfo aspectClassDeclaration = this.ParseDeclaration( reader.GetAttribute( "Class" ) );
        if ( aspectClassDeclaration == null )
        {
          throw new FormatException( string.Format( "Missing @Class attribute at {0}, line {1}.", symbolFilePath,
            reader.LineNumber ) );
        }

        // Aspect classes are shared at solution level. An existing entry is reused, and
        // LimitedLicense is read only when the class is first created.
        AspectClassInfo aspectClass = ProjectInfo.Solution.AspectClasses[aspectClassDeclaration];
        if ( aspectClass == null )
        {
          bool limitedLicense = reader.GetAttribute( "LimitedLicense" ) == "true";
          aspectClass = new AspectClassInfo( ProjectInfo.Solution, aspectClassDeclaration, limitedLicense );
          ProjectInfo.Solution.AspectClasses.Add( aspectClass );
        }

        // ReadToDescendant returns false for a Class with no Instance children; otherwise each
        // sibling Instance is read in order.
        if ( reader.ReadToDescendant( "Instance", defaultXmlNamespace ) )
        {
          do
          {
            this.ReadAspectInstance( aspectClass );
          } while ( reader.ReadToNextSibling( "Instance", defaultXmlNamespace ) );
        }

      }

      void ReadAspectInstance( AspectClassInfo aspectClass )
      {
        DeclarationInfo declaration = this.ParseDeclaration( reader.GetAttribute( "Declaration" ) );
        if ( declaration == null )
        {
          throw new FormatException( string.Format( "Missing @Declaration attribute at {0}, line {1}.", symbolFilePath,
            reader.LineNumber ) );
        }

        // Without an Id, the key is the declaration's string form. When a Token is present it is
        // appended after a colon, so Token 5 adds ":5".
        string instanceId = reader.GetAttribute( "Id" );
        if ( instanceId == null )
        {
          string token = reader.GetAttribute("Token");

          if (token != null)
          {
            instanceId = declaration.ToString() + ":" + token;
          }
          else
          {
            instanceId = declaration.ToString();
          }
        }

        bool isForwardRef;
        // Only "true", "false" or an absent attribute are accepted; any other value raises a
        // FormatException.
        switch ( reader.GetAttribute( "ForwardRef" ) )
        {
          case "true":
            isForwardRef = true;
            break;
          case "false":
          case null:
            isForwardRef = false;
            break;

          default:
            throw new FormatException( string.Format( "Invalid value for @ForwardRef attribute at {0}, line {1}.",
              symbolFilePath, reader.LineNumber ) );

        }
        
        // A forward reference creates the instance unresolved. A later non-forward entry with the
        // same id resolves it with its declaration, and any further entries only add targets.
        AspectInstanceInfo instance = aspectClass.Instances.GetItem( instanceId );
        if ( instance == null )
        {
          instance = new AspectInstanceInfo( aspectClass, declaration, instanceId, !isForwardRef );
          aspectClass.Instances.Add( instance );
        }
        else if ( !isForwardRef && !instance.IsResolved )
        {
          instance.ResolveTargetDeclaration( declaration );
        }

        if ( reader.ReadToDescendant( "Target", defaultXmlNamespace ) )
        {
          do
          {
            this.ReadAspectTarget( instance );
          } while ( reader.ReadToNextSibling( "Target", defaultXmlNamespace ) );
        }

      }

      void ReadAspectTarget( AspectInstanceInfo aspectInstance )
      {
        // Without a Target attribute, the target is the instance's own declaration.
        DeclarationInfo targetDeclaration = this.ParseDeclaration( reader.GetAttribute( "Target" ) ) ?? aspectInstance.TargetDeclaration;

        AspectTargetInfo aspectTarget = new AspectTargetInfo( aspectInstance, targetDeclaration );
        aspectInstance.Targets.Add( aspectTarget );

        if ( reader.ReadToDescendant( "JoinPoint", defaultXmlNamespace ) )
        {
          // Counts join points within this target from zero; the count becomes the low part of
          // each packed ordinal.
          int index = 0;

          do
          {
            this.ReadJoinPoint( aspectTarget, index );
            index++;
          } while ( reader.ReadToNextSibling( "JoinPoint", defaultXmlNamespace ) );
        }

        // Registered only after all join points are read, so the target is complete when it is
        // added to the project and to the solution reference index.
        ProjectInfo.AspectTargets.Add( aspectTarget );
        this.ProjectInfo.Solution.AddAspectReference( aspectTarget );
      }

      void ReadJoinPoint( AspectTargetInfo target, int index )
      {
        // Advised defaults to the target declaration, and Advising defaults to the aspect class
        // declaration.
        DeclarationInfo advisedDeclaration =
          this.ParseDeclaration( reader.GetAttribute( "Advised" ) ) ?? target.TargetDeclaration;

        DeclarationInfo advisingDeclaration =
          this.ParseDeclaration( reader.GetAttribute( "Advising" ) ) ?? target.AspectClass.AspectClassDeclaration;

        string semantic = reader.GetAttribute( "Semantic" );
        // Interning lets the many repeated semantic names share one string instance.
        if ( semantic != null ) semantic = string.Intern( semantic );

        string ordinalString = reader.GetAttribute( "Ordinal" );
        int ordinal;

        // A missing or empty Ordinal means 1, while an unparsable value leaves the 0 that TryParse
        // writes.
        if ( !string.IsNullOrEmpty( ordinalString ) )
        {
          int.TryParse( ordinalString, out ordinal );
        }
        else
        {
          ordinal = 1;
        }

        // Shifts the ordinal left by four bits and ORs in the index. For example, Ordinal 2 on the
        // third join point (index 2) gives 32 | 2 = 34.
        ordinal = ( ordinal << 4 ) | index;


        string description = this.ResolveString( reader.GetAttribute( "Description" ) );

        // Advices are shared across the solution, one per advising declaration, and are created on
        // first use.
        AdviceInfo advice = ProjectInfo.Solution.Advices[advisingDeclaration];
        if ( advice == null )
        {
          advice = new AdviceInfo( advisingDeclaration );
          ProjectInfo.Solution.Advices.Add( advice );
        }

        JoinPointInfo jp = new JoinPointInfo( target, advisedDeclaration, advice, ordinal, semantic, description );

        target.JoinPoints.Add( jp );
        // Links the advice and the aspect class in both directions only once. Later join points of
        // the same pair are only appended to advice.JoinPoints.
        if ( !advice.AspectClasses.ContainsSameKey( target.AspectClass ) )
        {
          advice.AspectClasses.Add( target.AspectClass );
          target.AspectClass.Advices.Add( advice );
        }
        advice.JoinPoints.Add( jp );

        this.ProjectInfo.Solution.AddAspectReference( jp );
       

      }

      /// <summary>
      /// Null or empty input gives null, and strings without a leading '#' pass through unchanged.
      /// A "#k" reference returns the recorded text or throws FormatException if k is unknown, and
      /// defining the same key twice makes Dictionary.Add throw.
      /// </summary>
      private string ResolveString( string s )
      {
        if ( string.IsNullOrEmpty( s ) )
        {
          return null;
        }

        if ( s.StartsWith( "#" ) )
        {
          int defPosition = s.IndexOf( '=' );

          string declString;
          if ( defPosition < 0 )
          {
            string key = s.Substring( 1 );
            if ( !this.shortcuts.TryGetValue( key, out declString ) )
            {
              throw new FormatException( string.Format( "Invalid declaration key in file {0} near to line {1}.",
                symbolFilePath, reader.LineNumber ) );
            }
          }
          else
          {
            // For "#12=T", the key is "12" and the stored text is "T".
            string key = s.Substring( 1, defPosition - 1 );
            declString = s.Substring( defPosition + 1 );
            this.shortcuts.Add( key, declString );
          }

          return declString;

        }
        else
        {
          return s;
        }
      }

      /// <summary>
      /// Expands shortcuts first, then replaces a string that is the target of an evolution with
      /// its earliest source. Unmapped strings come back unchanged.
      /// </summary>
      protected override string ResolveDeclarationString( string declarationStr )
      {
        string resolvedDeclarationStr = this.ResolveString( declarationStr );

        if ( resolvedDeclarationStr == null )
        {
          return null;
        }

        string nResolvedDeclarationStr;
        if ( this.evolutionsInvertMapping.TryGetValue( resolvedDeclarationStr, out nResolvedDeclarationStr ) )
        {
          return nResolvedDeclarationStr;
        }
        else
        {
          return resolvedDeclarationStr;
        }
      }

      /// <summary>
      /// Location text for error messages, in the same "file … near to line …" form as
      /// ResolveString's exception.
      /// </summary>
      protected override string GetCurrentLocation()
      {
        return string.Format( "file {0} near to line {1}.", this.symbolFilePath, this.reader.LineNumber );
      }

      /// <summary>
      /// Supplies the assembly name given to Parse as the default for the base parser.
      /// </summary>
      protected override string GetDefaultAssemblyName()
      {
        return this.projectAssemblyName;
      }

      #endregion

    }
  }
}
