/*
 * Reads a compiler-produced XML symbol file and fills a ProjectAspectInfo with aspect classes,
 * instances, targets, join points and annotations, registering them in the solution-wide model as
 * it goes. Parse builds a fresh Impl for each call, runs it, turns FormatException and
 * XmlException into trace output, and returns whatever was read before any failure. Impl walks one
 * forward-only reader, dispatching on element names, and ReadAspectClass, ReadAspectInstance,
 * ReadAspectTarget and ReadJoinPoint descend through the nested elements in that order. Attribute
 * strings pass through a shortcut table filled as definitions appear, and declaration strings are
 * further mapped through the table built from Evolution elements. A schema version that is too new
 * raises a throttled warning box on the UI thread.
 */
#region Using directives

using System;
using System.ComponentModel.Design;
using System.IO;
using System.Resources;
using System.Threading;
using System.Xml;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using Task = System.Threading.Tasks.Task;

#endregion

namespace PostSharp.VisualStudio.Services.DataSources
{
#pragma warning disable VSTHRD103 // Original implementation with no threading support.
    internal static partial class XmlSymbolFileParser
    {
        /// <summary>
        /// Guards the read-compare-write of LastSymbolFileErrorTime, so two concurrent parses
        /// cannot both decide to show the warning.
        /// </summary>
        private static readonly object errorMessageLock = new object();

        /// <summary>
        /// Only FormatException and XmlException are absorbed here; anything else, including
        /// OperationCanceledException from the token, reaches the caller.
        /// </summary>
        public static ProjectAspectInfo Parse( PsProjectTargetInfo project, string symbolFilePath, NameTable nameTable, CancellationToken cancellationToken = default )
        {
            TraceUtility.TraceInformation( "Parsing file {0} into {1}.", symbolFilePath, project.Solution );

            TraceUtility.TraceInformation(
                "Aspect classes before: {0}.",
                project.Solution.Aspects.Count );

            Impl parser = new Impl( project, symbolFilePath, nameTable, cancellationToken );

            try
            {
                parser.Parse();
            }
            catch ( FormatException ex )
            {
                TraceException( symbolFilePath, ex );
            }
            catch ( XmlException ex )
            {
                TraceException( symbolFilePath, ex );
            }

            TraceUtility.TraceInformation(
                "Aspect classes after: {0}.",
                project.Solution.Aspects.Count );

            // Returned even after a caught error, so the caller gets the objects read up to the
            // failing element, because Impl.Parse clears ProjectInfo only at its start.
            return parser.ProjectInfo;
        }

        private static void TraceException( string symbolFilePath, Exception ex )
        {
            // The short message is traced as an error, and the full exception text with its stack
            // trace is traced separately at information level.
            TraceUtility.TraceError( string.Format("Cannot load symbol file '{0}': {1}", symbolFilePath, ex.Message) );
            TraceUtility.TraceInformation(ex.ToString());
        }
        
        /// <summary>
        /// Throttles the warning to at most one per two hours, using the time kept in UserSettings.
        /// For example, if the last one was shown at 10:00, a failure at 11:30 is suppressed, one
        /// at exactly 12:00 is also suppressed because the test is strict, and one at 12:01 is
        /// shown and stores 12:01.
        /// </summary>
        private static void ShowErrorMessage(string message)
        {
            bool show = false;
            lock (errorMessageLock)
            {
                DateTime now = UserSettings.GetCurrentDateTime();
                DateTime lastMessageTime = UserSettings.LastSymbolFileErrorTime;
                if (lastMessageTime.AddHours(2) < now)
                {
                    UserSettings.LastSymbolFileErrorTime = now;
                    show = true;
                }
            }

            if ( show)
            {
                // Called outside the lock, so the lock is never held while the UI work is queued.
                ShowErrorMessageCore( message );
            }
        }

        private static void ShowErrorMessageCore( string message )
        {
            // Fire-and-forget: the task is discarded, so the parser does not wait for the box to
            // be closed and nothing observes a failure inside the task.
            _ = Task.Run(async () =>
            {
#pragma warning disable VSTHRD010 // Not originally intended to work on STA
                // Message boxes must be shown from the Visual Studio main thread, so the task
                // switches there first.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
#pragma warning restore VSTHRD010

                // Without a global service provider, no box is shown and the message is dropped.
                if ( ServiceProvider.GlobalProvider != null )
                {
                    Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                        ServiceProvider.GlobalProvider,
                        message,
                        "PostSharp",
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                }
            });
        }
        
        [ThreadAffine]
        private partial class Impl : DeclarationParser
        {
            /// <summary>
            /// ReadToDescendant and ReadToNextSibling match only elements in this namespace, while
            /// the main loop in Parse matches on LocalName alone.
            /// </summary>
            private const string defaultXmlNamespace = "http://schemas.postsharp.org/2.0/symbols";

            /// <summary>
            /// A root element whose SchemaVersion exceeds this value makes ValidateSchemaVersion
            /// throw.
            /// </summary>
            private readonly int maximalSupportedSchemaVersion;

            /// <summary>
            /// The single reader shared by every Read method; each one reads attributes of whatever
            /// element the reader currently sits on, so the reader's position is the state they
            /// hand to one another.
            /// </summary>
            [Child(DisableBehaviorPropagation = true)]
            private XmlTextReader reader;

            /// <summary>
            /// Maps shortcut keys to their expanded strings. It grows in document order, so a
            /// "#key" reference resolves only if its "#key=value" definition came earlier in the
            /// file.
            /// </summary>
            [Child]
            private AdvisableDictionary<string, string> shortcuts;

            /// <summary>
            /// Maps each later declaration string to the earliest one in its Evolution chain. It is
            /// dropped once the file has been read.
            /// </summary>
            [Child]
            private AdvisableDictionary<string, string> evolutionsInvertMapping;

            private readonly string symbolFilePath;
            private readonly string projectAssemblyName;
            private CancellationToken cancellationToken;

            [Reference]
            public ProjectAspectInfo ProjectInfo { get; private set; }

            public void Parse()
            {
                // Cleared first so that parsing the same project again replaces the earlier
                // results instead of adding to them; a missing file therefore leaves ProjectInfo
                // empty.
                this.ProjectInfo.Clear();

	            if ( !File.Exists( this.symbolFilePath ) )
	            {
		            TraceUtility.TraceWarning( "Symbol file '{0}' does not exist.", this.symbolFilePath );
	            }
	            else
	            {
		            TraceUtility.TraceInformation( "Opening and parsing file '{0}'.", this.symbolFilePath );

		            // CreateCache here is paired with ClearCache after the reading loop.
		            this.CreateCache();

		            this.ProjectInfo.Assembly = this.ParseAssembly( this.projectAssemblyName );

		            // Both tables are new for every file, so shortcut keys and evolutions never
		            // carry over from one file to the next.
		            this.shortcuts = new AdvisableDictionary<string, string>( 1024 );
		            this.evolutionsInvertMapping = new AdvisableDictionary<string, string>( 128 );

		            using ( this.reader = new XmlTextReader( this.symbolFilePath ) )
		            {
			            // With no resolver, the reader does not fetch external DTDs or entities
			            // referenced by the file.
			            this.reader.XmlResolver = null;

			            while ( this.reader.Read() )
			            {
				            // Checked once per node; the resulting OperationCanceledException is
				            // not caught by the outer Parse.
				            this.cancellationToken.ThrowIfCancellationRequested();

				            // Only element starts are acted on. Elements with other names are
				            // passed over, but the loop still reads into their children, so Class
				            // and Annotation elements are found at any depth.
				            switch ( this.reader.NodeType )
				            {
					            case XmlNodeType.Element:
						            switch ( this.reader.LocalName )
						            {
							            case "Symbols":
								            this.ReadRoot();
								            break;

							            case "Evolution":
								            this.ReadEvolution();
								            break;

							            case "Class":
								            this.ReadAspectClass();
								            break;

							            case "Annotation":
								            this.ReadAnnotation();
								            break;
						            }

						            break;
				            }
			            }
		            }
	            }
                
	            this.ClearCache();
	            this.evolutionsInvertMapping = null;
            }

            private void ReadRoot()
            {
                // A missing or non-integer attribute counts as 0.
                this.ProjectInfo.ManualLinesOfCode = this.ReadAttributeInt32( "LinesOfCode" ) ?? 0;
                this.ProjectInfo.PostSharpLinesOfCode = this.ReadAttributeInt32( "PostSharpLinesOfCode" ) ?? 0;
                this.ProjectInfo.EnhancedTypesCount = this.ReadAttributeInt32( "EnhancedTypesCount" ) ?? 0;

                // The counts are read before the version check, so they stay stored even when the
                // version is rejected.
                this.ValidateSchemaVersion();
            }

            private void ValidateSchemaVersion()
            {
                // A file without SchemaVersion counts as version 0 and is always accepted.
                int schemaVersion = this.ReadAttributeInt32( "SchemaVersion" ) ?? 0;

                if ( schemaVersion > this.maximalSupportedSchemaVersion )
                {
                    // Assuming the PostSharpVersion has been present since version 1.5, which should not
                    // anyway appear in projects using symbol files.
                    Version compilerVersion = null;
                    string message;
                    // When the file names its compiler version, the message asks for at least that
                    // version; otherwise it asks for the latest. In the first format, {1} is the
                    // tools version and {0} is the compiler version.
                    if ( Version.TryParse( this.reader.GetAttribute( "PostSharpVersion" ), out compilerVersion ) )
                    {
                        message = string.Format(
                            "The current version PostSharp Tools for Visual Studio ({1}) is not compatible with the version of the PostSharp compiler used in this solution. Please update" +
                            "PostSharp Tools for Visual Studio to version {0} or later.",
                            compilerVersion.ToString( 3 ),
                            ApplicationInfo.Version.ToString( 3 ) );
                    }
                    else
                    {
                        message = string.Format(
                            "The current version PostSharp Tools for Visual Studio ({0}) is not compatible with the version of the PostSharp compiler used in this solution. Please update" +
                            "PostSharp Tools for Visual Studio to the latest version.",
                            ApplicationInfo.Version.ToString( 3 ) );
                    }

                    // Shown subject to the two-hour throttle, then thrown; the outer Parse catches
                    // the FormatException, so reading stops at the root element.
                    ShowErrorMessage( message );

                    throw new FormatException( message );
                }
            }

            private void ReadEvolution()
            {
                // Both strings go through the evolution table, so a source that has already
                // evolved is replaced by its earliest form.
                string source = this.ResolveDeclarationString( this.reader.GetAttribute( "Source" ) );
                string target = this.ResolveDeclarationString( this.reader.GetAttribute( "Target" ) );

                // An empty attribute also counts as missing, because ResolveString returns null
                // for empty strings.
                if ( source == null )
                {
                    throw new FormatException( string.Format(
                        "Missing @Source attribute at {0}, line {1}.",
                        this.symbolFilePath,
                        this.reader.LineNumber ) );
                }

                if ( target == null )
                {
                    throw new FormatException( string.Format(
                        "Missing @Target attribute at {0}, line {1}.",
                        this.symbolFilePath,
                        this.reader.LineNumber ) );
                }

				string previousSource;

	            // Collapses chains to their earliest name. Reading "A to B" stores B→A; then "B to
	            // C" resolves its source B to A, finds no entry for A, and stores C→A, so later
	            // references to C or B both resolve to A.
	            this.evolutionsInvertMapping[ target ] = this.evolutionsInvertMapping.TryGetValue( source, out previousSource ) ? previousSource : source;
            }

            private void ReadAspectClass()
            {
                // The aspect class declaration is required; a missing one aborts the file.
                var classDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Class" ) );
                if ( classDeclaration == null )
                {
                    throw new FormatException( string.Format(
                        "Missing @Class attribute at {0}, line {1}.",
                        this.symbolFilePath,
                        this.reader.LineNumber ) );
                }

                // Only the exact text "true" counts; any other value, or none, is false.
                bool limitedLicense = this.reader.GetAttribute( "LimitedLicense" ) == "true";

                // Aspect classes are shared across the solution, so the same class met in several
                // symbol files yields a single AspectInfo.
                var classInfo = this.ProjectInfo.Project.Solution.Aspects.GetOrAdd(classDeclaration, _ => new AspectInfo(this.ProjectInfo.Project.Solution, classDeclaration));
                
                if ( this.reader.ReadToDescendant( "Instance", defaultXmlNamespace ) )
                {
                    do
                    {
                        this.ReadAspectInstance( classInfo );
                    } while ( this.reader.ReadToNextSibling( "Instance", defaultXmlNamespace ) );
                }
            }

            private void ReadAspectInstance( AspectInfo aspectClass )
            {
                // The instance is identified by its Id, else by the declaration's unique id with
                // an optional ":token" suffix, else by its source position.
                var declaration = this.ParseDeclaration( this.reader.GetAttribute( "Declaration" ) );

                string instanceId;
                ICodeLocation location;

                if ( declaration != null )
                {
                    instanceId = this.reader.GetAttribute( "Id" );
                    if ( instanceId == null )
                    {
                        string token = this.reader.GetAttribute( "Token" );
                        if ( token != null )
                        {
                            instanceId = GetUniqueId( declaration ) + ":" + token;
                        }
                        else
                        {
                            instanceId = GetUniqueId( declaration );
                        }
                    }

                    location = (ICodeLocation) declaration;
                }
                else
                {
                    string file = this.reader.GetAttribute( "File" );
                    // Without a declaration, Line and Column must be integers; a non-numeric value
                    // throws FormatException, which ends the parse.
                    int line = int.Parse( this.reader.GetAttribute( "Line" ) );
                    int column = int.Parse( this.reader.GetAttribute( "Column" ) );

                    // For example, File="a.cs", Line=12, Column=5 gives the id "a.cs(12,5)".
                    instanceId = file + "(" + line + "," + column + ")";
                    location = new FileLocation( file, line, column );
                }

                string forwardRefString = this.reader.GetAttribute( "ForwardRef" );
                bool isForwardRef;

                // Only "true", "false" or an absent attribute are accepted; any other text aborts
                // the file.
                switch ( forwardRefString )
                {
                    case "true":
                        isForwardRef = true;
                        break;

                    case "false":
                    case null:
                        isForwardRef = false;
                        break;

                    default:
                        throw new FormatException( string.Format(
                            "Invalid value for @ForwardRef attribute at {0}, line {1}.",
                            this.symbolFilePath,
                            this.reader.LineNumber ) );
                }

                // Instances are deduplicated by id within their aspect class. A forward reference
                // creates an entry whose last constructor argument is false, and a later
                // non-forward occurrence of the same id resolves it with its declaration.
                AspectInstanceInfo aspectInstance = aspectClass.Instances.GetItem( instanceId );

                if ( aspectInstance == null )
                {
                    aspectInstance = new AspectInstanceInfo( aspectClass, location, instanceId, !isForwardRef );
                    aspectClass.Instances.Add( aspectInstance );
                }
                else if ( !isForwardRef && !aspectInstance.IsResolved )
                {
                    aspectInstance.ResolveTargetDeclaration( declaration );
                }

                if ( this.reader.ReadToDescendant( "Target", defaultXmlNamespace ) )
                {
                    do
                    {
                        this.cancellationToken.ThrowIfCancellationRequested();

                        this.ReadAspectTarget( aspectInstance );
                    } while (
                        this.reader.ReadToNextSibling( "Target", defaultXmlNamespace ) );
                }
            }
            
            /// <summary>
            /// Annotations whose Target cannot be parsed are skipped without error. The resolved
            /// Arguments string serves as the annotation's instance id.
            /// </summary>
            private void ReadAnnotation()
            {
                var target = this.ParseDeclaration( this.reader.GetAttribute( "Target" ) );
                if ( target == null )
                {
                    return;
                }

                var annotationClass = this.ParseDeclaration( this.reader.GetAttribute( "Class" ) );
                string description = this.ResolveString( this.reader.GetAttribute( "Description" ) );
                string instanceId = this.ResolveString( this.reader.GetAttribute( "Arguments" ) );
                int linesOfCodeAvoided = this.ReadLinesAvoidedAttribute();

                AnnotationInfo annotation = new AnnotationInfo(
                    target,
                    annotationClass,
                    instanceId,
                    description,
                    linesOfCodeAvoided );

                // The avoided lines are stored on the annotation and also added to the target
                // declaration's running total.
                target.IncrementTotalLinesOfCodeAvoided( linesOfCodeAvoided );
                
                this.ProjectInfo.AddAnnotation( annotation );
                this.ProjectInfo.Project.Solution.AddAspectReference( annotation );
            }

            private void ReadAspectTarget( AspectInstanceInfo aspectInstance )
            {
                // A Target element without its own Target attribute applies to the declaration the
                // instance is defined on.
                var targetDeclaration = this.ParseDeclaration( this.reader.GetAttribute( "Target" ) ) ??
                                         (DeclarationInfo) aspectInstance.DefinedOn;

                // Keyed by declaration, so repeated Target elements for one declaration share one
                // AspectTargetInfo and their LinesAvoided add up. Tags are read only when the
                // entry is first created, while the reader is still on that element.
                var aspectTarget = aspectInstance.Targets.GetOrAdd(
                    targetDeclaration,
                    d => new AspectTargetInfo( aspectInstance, d, this.ResolveString( this.reader.GetAttribute( "Tags" ) ) ) );

                int linesOfCodeAvoided = this.ReadLinesAvoidedAttribute();

                if ( linesOfCodeAvoided != 0 )
                {
                    aspectTarget.LinesOfCodeAvoided += linesOfCodeAvoided;
                    aspectTarget.TargetDeclaration.IncrementTotalLinesOfCodeAvoided( linesOfCodeAvoided );
                }

                // The index counts JoinPoint children from 0 and becomes the low bits of each join
                // point's ordinal.
                if ( this.reader.ReadToDescendant( "JoinPoint", defaultXmlNamespace ) )
                {
                    int index = 0;
                    do
                    {
                        this.ReadJoinPoint( aspectTarget, index );
                        index++;
                    }
                    while ( this.reader.ReadToNextSibling( "JoinPoint", defaultXmlNamespace ) );
                }

                this.ProjectInfo.AddAspectTarget( aspectTarget );

                this.ProjectInfo.Project.Solution.AddAspectReference( aspectTarget );
            }
            
            private void ReadJoinPoint( AspectTargetInfo target, int index )
            {
                // When omitted, the advised declaration defaults to the target and the advising
                // declaration defaults to the aspect's declaration.
                DeclarationInfo advised = this.ParseDeclaration( this.reader.GetAttribute( "Advised" ) ) ?? target.TargetDeclaration;
                DeclarationInfo advising = this.ParseDeclaration( this.reader.GetAttribute( "Advising" ) ) ?? target.Aspect.AspectDeclaration;

                string semantic = this.reader.GetAttribute( "Semantic" );
                if ( semantic != null )
                {
                    // Interned so that the many repeated semantic names share one string instance.
                    semantic = string.Intern( semantic );
                }

                string ordinalString = this.reader.GetAttribute( "Ordinal" );
                int ordinal;

                if ( !string.IsNullOrEmpty( ordinalString ) )
                {
                    // A non-numeric Ordinal leaves ordinal at 0 because TryParse sets it on
                    // failure; a missing one gives 1.
                    int.TryParse( ordinalString, out ordinal );
                }
                else
                {
                    ordinal = 1;
                }

                // The index fills the low four bits. For example, Ordinal=3 at index 2 gives
                // 3<<4|2 = 50, and with no Ordinal the first join point gets 16.
                ordinal = ordinal << 4 | index;

                string description = this.ResolveString( this.reader.GetAttribute( "Description" ) );
                // Advice objects are shared solution-wide, one per advising declaration.
                PostSharp.VisualStudio.Model.Aspects.AdviceInfo advice = this.ProjectInfo.Project.Solution.Advices.GetOrAdd(advising, a => new PostSharp.VisualStudio.Model.Aspects.AdviceInfo( a ));

                int linesOfCodeAvoided = this.ReadLinesAvoidedAttribute();
                JoinPointInfo joinPoint = new JoinPointInfo(
                    target,
                    advised,
                    advice,
                    ordinal,
                    semantic,
                    description,
                    linesOfCodeAvoided );

                target.JoinPoints.Add( joinPoint );

                // Links are kept in both directions; GetOrAdd keeps each aspect–advice pair
                // unique, while join points are appended every time.
                advice.Aspects.GetOrAdd( target.Aspect );
                target.Aspect.Advices.GetOrAdd( advice );
                advice.JoinPoints.Add( joinPoint );

                if ( linesOfCodeAvoided != 0 )
                {
                    advised.IncrementTotalLinesOfCodeAvoided( linesOfCodeAvoided );
                }

                this.ProjectInfo.Project.Solution.AddAspectReference( joinPoint );
            }

            private int ReadLinesAvoidedAttribute()
            {
                return this.ReadAttributeInt32( "LinesAvoided" ) ?? 0;
            }

            /// <summary>
            /// Returns null for a missing or empty attribute, or for text that is not an Int32
            /// (including values out of range), so callers can substitute their own default.
            /// </summary>
            private int? ReadAttributeInt32( string attributeName )
            {
                string linesAvoidedString = this.reader.GetAttribute( attributeName );
                int result;
                if ( !string.IsNullOrEmpty( linesAvoidedString ) && int.TryParse( linesAvoidedString, out result ) )
                    return result;
                else
                    return null;
            }

            /// <summary>
            /// Expands shortcuts. "#7=Foo.Bar" defines key 7 and returns "Foo.Bar"; a later "#7"
            /// returns "Foo.Bar"; a plain string is returned unchanged, and null or empty becomes
            /// null.
            /// </summary>
            private string ResolveString(string s)
            {
                if ( string.IsNullOrEmpty( s ) )
                    return null;

                if (s.StartsWith("#"))
                {
                    // The split is at the first '=', so the expanded value may itself contain '='.
                    int index = s.IndexOf('=');
                    string declarationString;
                    if (index < 0)
                    {
                        string key = s.Substring(1);
                        // A reference to an undefined key aborts the file with a FormatException.
                        if (!this.shortcuts.TryGetValue(key, out declarationString))
                            throw new FormatException(
                                string.Format("Invalid declaration key in file {0} near to line {1}.",
                                    symbolFilePath, reader.LineNumber));
                    }
                    else
                    {
                        string key = s.Substring(1, index - 1);
                        declarationString = s.Substring(index + 1);
                        this.shortcuts.Add(key, declarationString);
                    }
                    return declarationString;
                }
                else
                {
                    return s;
                }
            }

            /// <summary>
            /// Overrides the base parser's hook: it expands shortcuts first, then replaces any
            /// evolved declaration with its earliest name from the Evolution table.
            /// </summary>
            protected override string ResolveDeclarationString(string declarationStr)
            {
                string resolved = this.ResolveString(declarationStr);
                if (resolved == null)
                    return null;

                if (evolutionsInvertMapping.TryGetValue(resolved, out var previousDeclaration))
                    // returns the declaration from the previous version of the source code.
                    return previousDeclaration;

                return resolved;
            }

            protected override string GetCurrentLocation()
            {
                // Formats the file path and the reader's current line, for use in the base
                // parser's messages.
                return string.Format("file {0} near to line {1}.", this.symbolFilePath, this.reader.LineNumber);
            }

            protected override string GetDefaultAssemblyName()
            {
                // Supplies the project's own assembly name, the same name used to parse
                // ProjectInfo.Assembly.
                return this.projectAssemblyName;
            }
        }
    }
#pragma warning restore VSTHRD103
}
