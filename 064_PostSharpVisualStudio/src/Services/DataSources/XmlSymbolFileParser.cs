/*
 * Reads a symbol XML file into a new ProjectInfo that is registered in the given SolutionInfo, and
 * links aspect classes, instances, targets, join points and advices into collections shared by the
 * whole solution. The static Parse creates an Impl, whose constructor adds the project to the
 * solution, and then walks the file once with a forward-only reader. Evolution elements fill a map
 * from renamed declarations back to their earliest source, and Class elements descend into their
 * Instance, Target and JoinPoint children. Declaration strings pass through a shortcut table
 * ("#key=value" defines a key, "#key" reuses it) and then through the evolution map, so both must
 * come earlier in the file than the text that relies on them.
 */
namespace PostSharp.VisualStudio.Services.DataSources
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;
    using PostSharp.VisualStudio.Model.Aspects;
    using PostSharp.VisualStudio.Model.Code;

    internal static class XmlSymbolFileParser
    {
        /// <summary>
        /// Logs the solution's aspect class count before and after, so the trace shows how many
        /// classes this file added. The returned project is already in solution.Projects, even when
        /// the file is missing and the project stays empty.
        /// </summary>
        public static ProjectInfo Parse( SolutionInfo solution, string projectName, string assemblyName, string symbolFilePath )
        {
            Trace.TraceInformation( "Parsing file {0} into {1}.", symbolFilePath, solution );
            Trace.TraceInformation("Aspect classes before: {0}.", solution.AspectClasses.Count);


            Impl impl = new Impl( solution, projectName, assemblyName, symbolFilePath );
            impl.Parse();

            Trace.TraceInformation("Aspect classes after: {0}.", solution.AspectClasses.Count);
            return impl.ProjectInfo;
        }

        /// <summary>
        /// Holds the state for parsing one file. The reader, the shortcut table and the evolution
        /// map are only meaningful during Parse, and this class overrides the location,
        /// assembly-name and string-resolution hooks of DeclarationParser.
        /// </summary>
        private class Impl : DeclarationParser
        {
            private const string SymbolNamespaceUri = "http://schemas.postsharp.org/2.0/symbols";

            private readonly string symbolFilePath;
            private XmlTextReader reader;
            /// <summary>
            /// Maps shortcut keys defined in the file to their text; it is filled by "#key=value"
            /// and read by later "#key" references.
            /// </summary>
            private Dictionary<string, string> shortcuts;
            /// <summary>
            /// Maps each declaration string that an Evolution renamed to the earliest source it
            /// came from; it is set to null once parsing ends.
            /// </summary>
            private Dictionary<string, string> evolutionsInvertMapping;
            private readonly string projectAssemblyName;

            /// <summary>
            /// The project is added to the solution here, before any parsing, so a parse that
            /// throws still leaves the project registered.
            /// </summary>
            public Impl( SolutionInfo solutionInfo, string projectName, string assemblyName, string symbolFilePath )
            {
                this.symbolFilePath = symbolFilePath;
                this.projectAssemblyName = assemblyName;
                this.ProjectInfo = new ProjectInfo(solutionInfo, projectName);
                solutionInfo.Projects.Add( this.ProjectInfo );
            }

            public ProjectInfo ProjectInfo
            {
                get;
                private set;
            }


            public void Parse()
            {
                // Clearing first lets the same ProjectInfo be refilled, and a missing file leaves
                // it empty rather than raising an error.
                this.ProjectInfo.Clear();

                if ( !File.Exists( this.symbolFilePath ) )
                {
                    Trace.TraceWarning( "Symbol file '{0}' does not exist.", this.symbolFilePath );
                }
                else
                {
                    Trace.TraceInformation( "Opening and parsing file '{0}'.", this.symbolFilePath );

                    // CreateCache and ClearCache bracket the parse. Both dictionaries are
                    // recreated, so shortcuts and evolutions never carry over from an earlier
                    // file.
                    this.CreateCache();
                    this.shortcuts = new Dictionary<string, string>( 1024 );
                    this.evolutionsInvertMapping = new Dictionary<string, string>( 128 );

                    using ( this.reader = new XmlTextReader( this.symbolFilePath ) )
                    {
                        // DTD declarations are skipped and no external resource is resolved while
                        // reading.
                        this.reader.DtdProcessing = DtdProcessing.Ignore;
                        this.reader.XmlResolver = null;

                        // Only Evolution and Class elements are handled at this level, matched by
                        // local name in any namespace. ReadAspectClass moves the reader through
                        // the class's children itself, and the loop continues from wherever that
                        // leaves the reader.
                        while ( this.reader.Read() )
                        {
                            if ( this.reader.NodeType == XmlNodeType.Element )
                            {
                                switch ( this.reader.LocalName )
                                {
                                    case "Evolution":
                                        this.ReadEvolution();
                                        break;
                                    case "Class":
                                        this.ReadAspectClass();
                                        break;
                                }
                            }
                        }
                    }
                }


                this.ClearCache();
                // The evolution map is released here, while the shortcut table is kept until the
                // next Parse replaces it.
                this.evolutionsInvertMapping = null;
            }

            /// <summary>
            /// Records that Target evolved from Source. Both strings have already passed through
            /// the evolution map, so a chain collapses to its first source: after A→B the map holds
            /// B→A, and a later B→C resolves its source B to A and stores C→A. A missing attribute
            /// throws FormatException with the file and line.
            /// </summary>
            private void ReadEvolution()
            {
                string source = this.ResolveDeclarationString( this.reader.GetAttribute( "Source" ) );
                string target = this.ResolveDeclarationString( this.reader.GetAttribute( "Target" ) );

                if ( source == null )
                    throw new FormatException( string.Format( "Missing @Source attribute at {0}, line {1}.", this.symbolFilePath,
                                                              this.reader.LineNumber ) );

                if ( target == null )
                    throw new FormatException( string.Format( "Missing @Target attribute at {0}, line {1}.", this.symbolFilePath,
                                                              this.reader.LineNumber ) );

                string existingSource;
                if (this.evolutionsInvertMapping.TryGetValue(source, out existingSource))
                {
                    this.evolutionsInvertMapping[target] = existingSource;
                }
                else
                {
                    this.evolutionsInvertMapping[target] = source;
                }

            }

            private void ReadAspectClass()
            {
                DeclarationInfo aspectClassDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Class" ) );
                if ( aspectClassDeclaration == null )
                    throw new FormatException( string.Format( "Missing @Class attribute at {0}, line {1}.", this.symbolFilePath,
                                                              this.reader.LineNumber ) );

                // Aspect classes are shared across the solution and keyed by declaration, so a
                // class already seen in another project's file is reused.
                AspectClassInfo aspectClass = this.ProjectInfo.Solution.AspectClasses[aspectClassDeclaration];
                if ( aspectClass == null )
                {
                    // LimitedLicense is read only when the class is first created, and it counts
                    // only for the exact, case-sensitive text "true".
                    bool limitedLicense = this.reader.GetAttribute( "LimitedLicense" ) == "true";
                    aspectClass = new AspectClassInfo( this.ProjectInfo.Solution, aspectClassDeclaration, limitedLicense );
                    this.ProjectInfo.Solution.AspectClasses.Add( aspectClass );
                }


                // Instance children are read one after another. Each ReadAspectInstance call
                // descends into its own Target children, and ReadToNextSibling then moves to the
                // next Instance in the symbol namespace.
                if ( this.reader.ReadToDescendant( "Instance", SymbolNamespaceUri ) )
                {
                    do
                    {
                        this.ReadAspectInstance( aspectClass );
                    } while ( this.reader.ReadToNextSibling( "Instance", SymbolNamespaceUri ) );
                }

            }

            private void ReadAspectInstance( AspectClassInfo aspectClass )
            {
                DeclarationInfo aspectInstanceDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Declaration" ) );
                if ( aspectInstanceDeclaration == null )
                    throw new FormatException( string.Format( "Missing @Declaration attribute at {0}, line {1}.", this.symbolFilePath,
                                                              this.reader.LineNumber ) );

                // The instance key is the Id attribute if present. Otherwise it is the
                // declaration's string form joined to Token with a colon (declaration D with Token
                // 5 gives "D:5"), or the declaration string alone when there is no Token.
                string id = this.reader.GetAttribute( "Id" );
                if ( id == null )
                {
                    string token = this.reader.GetAttribute( "Token" );
                    if ( token != null )
                    {
                        id = aspectInstanceDeclaration + ":" + token;
                    }
                    else
                    {
                        id = aspectInstanceDeclaration.ToString();
                    }
                }

                bool forwardRef;
                // Only a missing attribute, "false" or "true" is accepted, compared
                // case-sensitively; any other value throws FormatException.
                switch ( this.reader.GetAttribute( "ForwardRef" ) )
                {
                    case null:
                    case "false":
                        forwardRef = false;
                        break;

                    case "true":
                        forwardRef = true;
                        break;

                    default:
                        throw new FormatException( string.Format( "Invalid value for @ForwardRef attribute at {0}, line {1}.",
                                                                  this.symbolFilePath, this.reader.LineNumber ) );
                }

                // Instances are looked up by key within the aspect class. A new instance is
                // created with the negation of forwardRef. An existing instance met again through
                // a non-forward reference gets its target declaration resolved if that has not
                // happened yet, while a forward reference to an existing instance changes nothing.
                AspectInstanceInfo aspectInstance = aspectClass.Instances.GetItem( id );
                if ( aspectInstance == null )
                {
                    aspectInstance = new AspectInstanceInfo( aspectClass, aspectInstanceDeclaration, id, !forwardRef );
                    aspectClass.Instances.Add( aspectInstance );
                }
                else if ( !forwardRef )
                {
                      if ( !aspectInstance.IsResolved ) aspectInstance.ResolveTargetDeclaration(aspectInstanceDeclaration);
                }


                if ( this.reader.ReadToDescendant( "Target", SymbolNamespaceUri ) )
                {
                    do
                    {
                        this.ReadAspectTarget( aspectInstance );
                    } while ( this.reader.ReadToNextSibling( "Target", SymbolNamespaceUri ) );
                }
                
            }

            private void ReadAspectTarget( AspectInstanceInfo aspectInstance )
            {
                // Without a Target attribute, the target is the instance's own target declaration.
                DeclarationInfo targetDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Target" ) ) ??
                                                    aspectInstance.TargetDeclaration;

                // The target is attached to the instance before its join points are read, but it
                // is added to the project and to the solution's references only after all of them.
                AspectTargetInfo aspectTarget = new AspectTargetInfo( aspectInstance, targetDeclaration );
                aspectInstance.Targets.Add( aspectTarget );

                if ( this.reader.ReadToDescendant( "JoinPoint", SymbolNamespaceUri ) )
                {
                    // num numbers this target's join points from 0 in document order and becomes
                    // the low bits of each join point's ordinal.
                    int num = 0;

                    do
                    {
                        this.ReadJoinPoint(aspectTarget, num++);
                    } while ( this.reader.ReadToNextSibling( "JoinPoint", SymbolNamespaceUri ) );

                }

                this.ProjectInfo.AspectTargets.Add( aspectTarget );
                this.ProjectInfo.Solution.AddAspectReference( aspectTarget );
            }

            private void ReadJoinPoint( AspectTargetInfo target, int index )
            {
                // Advised defaults to the target declaration, and Advising defaults to the aspect
                // class declaration.
                DeclarationInfo advisedDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Advised" ) ) ??
                                                     target.TargetDeclaration;
                DeclarationInfo adviceDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Advising" ) ) ??
                                                    target.AspectClass.AspectClassDeclaration;
                string semantic = this.reader.GetAttribute( "Semantic" );
                // Interning makes repeated semantic strings share one instance.
                if ( semantic != null )
                    semantic = string.Intern( semantic );

                // A missing or empty Ordinal counts as 1, and a non-numeric one leaves 0 after
                // TryParse.
                string ordinalStr = this.reader.GetAttribute( "Ordinal" );
                int ordinal;
                if ( !string.IsNullOrEmpty( ordinalStr ) )
                {
                    int.TryParse( ordinalStr, out ordinal );
                }
                else
                {
                    ordinal = 1;
                }

                // The ordinal moves up four bits and the join point index fills the low four,
                // since << binds tighter than |; Ordinal 3 at index 2 gives 3<<4 | 2 = 50.
                ordinal = ordinal << 4 | index;

                // Description goes only through the shortcut table, not through the evolution map.
                string description = this.ResolveString( this.reader.GetAttribute( "Description" ) );


                // Advices are shared across the solution and keyed by declaration, so the first
                // join point that uses an advice creates it.
                AdviceInfo advice = this.ProjectInfo.Solution.Advices[adviceDeclaration];
                if ( advice == null )
                {
                    advice = new AdviceInfo( adviceDeclaration );
                    this.ProjectInfo.Solution.Advices.Add(advice);
                }

                JoinPointInfo joinPoint = new JoinPointInfo( target, advisedDeclaration, advice, ordinal, semantic, description );
                target.JoinPoints.Add( joinPoint );
                // The advice and the aspect class are linked both ways only once, guarded by the
                // key check on the advice side.
                if (!advice.AspectClasses.ContainsSameKey(target.AspectClass))
                {
                    advice.AspectClasses.Add(target.AspectClass);
                    target.AspectClass.Advices.Add(advice);
                }

                advice.JoinPoints.Add( joinPoint );

                this.ProjectInfo.Solution.AddAspectReference( joinPoint );

            }

            /// <summary>
            /// Expands shortcuts. Null or empty input yields null, and text without a leading "#"
            /// is returned as is. "#key=value" stores the key and returns the value, split at the
            /// first '=' so the value may contain more of them. "#key" returns the stored value, or
            /// throws FormatException if the key is undefined. For example, "#7=Foo" returns Foo,
            /// and a later "#7" also returns Foo. Defining the same key twice makes Dictionary.Add
            /// throw.
            /// </summary>
            private string ResolveString( string s )
            {
                if ( string.IsNullOrEmpty( s ) )
                    return null;

                if ( s.StartsWith( "#" ) )
                {

                    int index = s.IndexOf( '=' );
                    string target;
                    if ( index < 0 )
                    {

                        string key2 = s.Substring( 1 );
                        if ( !this.shortcuts.TryGetValue( key2, out target ) )
                            throw new FormatException( string.Format( "Invalid declaration key in file {0} near to line {1}.",
                                                                      this.symbolFilePath, this.reader.LineNumber ) );

                    }
                    else
                    {
                        string key = s.Substring( 1, index - 1 );
                        target = s.Substring( index + 1 );
                        this.shortcuts.Add( key, target );
                    }
                    return target;
                }
                return s;
            }

           
            /// <summary>
            /// Expands a shortcut and then maps the result through the evolution map, so a renamed
            /// declaration resolves to its earliest source; null stays null.
            /// </summary>
            protected override string ResolveDeclarationString( string declarationStr )
            {
                string resolvedString = this.ResolveString( declarationStr );
                if ( resolvedString == null )
                    return null;

                string sourceString;
                if (this.evolutionsInvertMapping.TryGetValue(resolvedString, out sourceString))
                {
                    resolvedString = sourceString;
                }
                return resolvedString;
            }

            /// <summary>
            /// Returns the file path and the reader's current line as location text.
            /// </summary>
            protected override string GetCurrentLocation()
            {
                return string.Format( "file {0} near to line {1}.", this.symbolFilePath, this.reader.LineNumber );
            }

            /// <summary>
            /// Returns the assembly name given to Parse as the default assembly.
            /// </summary>
            protected override string GetDefaultAssemblyName()
            {
                return projectAssemblyName;
            }
        }
    }
}
