/*
 * Finds the source file position of a code element using .pspdb symbol location files stored next
 * to each module. GetMessageLocation is the entry point and dispatches on the element's runtime
 * type. Reflection objects (MemberInfo, ParameterInfo, LocationInfo) are first mapped to a
 * MetadataDeclaration through the project's main module. From there, OriginalDeclaration is
 * followed to the end of its chain. The module of that declaration selects a
 * SymbolLocationDbReader, which is opened on first use and kept in the readers dictionary until
 * Dispose. Each lookup keys the reader by an XML documentation ID, plus an ordinal for parameters
 * and type parameters, and turns the first returned position into an explicit MessageLocation.
 * Exceptions raised during resolution are logged and give a null location.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using PostSharp.CodeModel;
using PostSharp.Compiler.Extensibility.Compilers;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.SymbolLocationDb;
using PostSharp.UnderlyingTypes;
using PostSharp.Reflection;
using PostSharp.Sdk.User;
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility.Properties;

namespace PostSharp.Sdk.Extensibility.SourceParser
{
    /// <summary>
    /// Get the source code location where code elements have been declared,
    /// using symbol databases produced by the Roslyn compiler (in this assembly).
    /// </summary>
    public sealed class RoslynLocationResolverTask : Task, IMessageLocationResolver
    {
        /// <summary>
        /// Used only to map a field name to an automatic property name in GetFieldMessageLocation.
        /// </summary>
        private readonly ICompilerAdapterService compilerAdapterService;
        /// <summary>
        /// Holds one reader per module that has a symbol file. Modules without one are never
        /// stored, so their file is checked again on every lookup. All stored readers are disposed
        /// in Dispose.
        /// </summary>
        private readonly Dictionary<ModuleDeclaration, SymbolLocationDbReader> readers = new Dictionary<ModuleDeclaration, SymbolLocationDbReader>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RoslynLocationResolverTask"/> class.
        /// </summary>
        public RoslynLocationResolverTask()
        {
            // The service comes from the project that is current at construction time, not from
            // this.Project.
            this.compilerAdapterService = PostSharpEnvironment.CurrentProject.GetService<ICompilerAdapterService>( true );
        }

        private SymbolLocationDbReader GetReader( ModuleDeclaration module )
        {
            if ( !this.readers.TryGetValue( module, out SymbolLocationDbReader reader ) )
            {
                // The symbol file sits beside the module with its extension replaced; for example,
                // App.dll becomes App.pspdb.
                string symbolFileName = Path.ChangeExtension( module.FileName, ".pspdb" );
                if ( !File.Exists( symbolFileName ) )
                {
                    // This null is not cached, and it makes GetMetadataMessageLocation return no
                    // location.
                    return null;
                }

                reader = new SymbolLocationDbReader( new LocalAllocFileImage( symbolFileName ), symbolFileName );
                // The reader is stored only after it has been constructed, so a constructor
                // failure leaves the dictionary unchanged.
                this.readers[module] = reader;
            }

            return reader;
        }

        /// <summary>
        /// Gets the <see cref="MessageLocation"/> corresponding to a code element.
        /// </summary>
        /// <param name="codeElement">A code element.</param>
        /// <returns>A <see cref="MessageLocation"/>.</returns>
        public MessageLocation GetMessageLocation( object codeElement )
        {
            // Measure is called only when the Miscellaneous benchmark exists. A using statement on
            // a null value is allowed and simply disposes nothing.
            Metric benchmark = CoreBenchmark.Miscellaneous?.Measure( "MessageLocationResolution" );

            using ( benchmark )
            {
                // Resolution needs this.Project.Module, so without a project, or without an
                // element, the result is null.
                if ( this.Project == null || codeElement == null )
                {
                    return null;
                }

                CoreTrace.MessageLocationResolver?.WriteLine( "Attempting to resolve location for code element {{{0}}}.", codeElement );

                MessageLocation messageLocation;

                try
                {
                    // Only this call can produce a location. The trace lines before and after it
                    // just record the outcome, using the file and the start and end line and
                    // column.
                    messageLocation = this.GetMessageLocationImpl( codeElement );

                    if ( messageLocation == null )
                    {
                        CoreTrace.MessageLocationResolver?.WriteLine( "Failure resolving location of code element {{{0}}}.", codeElement );
                    }
                    else
                    {
                        CoreTrace.MessageLocationResolver?.WriteLine( "Resolved location of {{{0}}}: {1}[{2},{3}-{4},{5}].", codeElement,
                                                                      messageLocation.File, messageLocation.StartLine, messageLocation.StartColumn,
                                                                      messageLocation.EndLine, messageLocation.EndColumn );
                    }
                }
                catch ( Exception e )
                {
                    // An exception from resolution never leaves through this first handler. The
                    // location becomes null, the error is written as a Debug message PS0266 and
                    // traced, and it is packaged and reported only when ShouldReportException
                    // allows it.
                    messageLocation = null;

                    try
                    {
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Debug, "PS0266", codeElement, e );
                        CoreTrace.MessageLocationResolver?.WriteLine( "Resolving location of code element {{{0}}} failed with error: {1}.", codeElement,
                                                                      e );

                        if ( ExceptionPackager.ShouldReportException( e ) )
                        {
                            ExceptionPackager.SetContext( e, "PS0266" );
                            ExceptionPackager.ReportException( e );
                        }
                    }
                    catch ( Exception e2 )
                    {
                        // If logging or reporting the first error throws, the message is written
                        // again with only e.Message. A report, if wanted, bundles both exceptions
                        // into one AggregateException.
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Debug, "PS0266", codeElement, e.Message );
                        CoreTrace.MessageLocationResolver?.WriteLine( "Resolving location of code element {{{0}}} failed with error: {1}.", codeElement, e2 );

                        if ( ExceptionPackager.ShouldReportException( e2 ) )
                        {
                            AggregateException packageException = new AggregateException( e, e2 );
                            ExceptionPackager.SetContext( packageException, "PS0266" );
                            ExceptionPackager.ReportException( packageException );
                        }
                    }
                }

                return messageLocation;
            }
        }

        private MessageLocation GetMessageLocationImpl( object codeElement )
        {
            // Case order matters for ParameterInfo. Position -1 denotes a return value, which is
            // located at its owning member, while any other position is located as a parameter.
            // Unlisted element types give null.
            switch ( codeElement )
            {
                case MemberInfo member:
                    return this.GetMemberInfoMessageLocation( member );

                case LocationInfo locationInfo:
                    return this.GetLocationInfoMessageLocation( locationInfo );

                case ParameterInfo { Position: not -1 } param:
                    return this.GetParameterInfoMessageLocation( param );

                case ParameterInfo { Position: -1 } returnParam:
                    return this.GetMemberInfoMessageLocation( returnParam.Member );

                case MetadataDeclaration metadata:
                    return this.GetMetadataMessageLocation( metadata );

                default:
                    return null;
            }
        }

        private MessageLocation GetLocationInfoMessageLocation( LocationInfo locationInfo )
        {
            // Maps the underlying reflection object to its declaration in the project's main
            // module. Only the four location kinds below are resolved.
            this.Project.Module.FindDeclaration( locationInfo.UnderlyingReflectionObject, true, out MetadataDeclaration metadataDeclaration,
                                                 out TokenType _ );

            switch ( locationInfo.LocationKind )
            {
                case LocationKind.Field:
                case LocationKind.Property:
                case LocationKind.Parameter:
                case LocationKind.ReturnValue:
                    return this.GetMetadataMessageLocation( metadataDeclaration );

                default:
                    // Any other kind throws ArgumentOutOfRangeException. GetMessageLocation
                    // catches it and turns it into a null location with a PS0266 debug message.
                    throw new ArgumentOutOfRangeException( nameof(locationInfo) );
            }
        }

        private MessageLocation GetMemberInfoMessageLocation( MemberInfo codeElement )
        {
            // A member with no declaration in the main module gives null.
            if ( !this.Project.Module.FindDeclaration( codeElement, true, out MetadataDeclaration metadataDeclaration, out TokenType _ ) )
            {
                return null;
            }

            return this.GetMetadataMessageLocation( metadataDeclaration );
        }

        private MessageLocation GetParameterInfoMessageLocation( ParameterInfo paramInfo )
        {
            this.Project.Module.FindDeclaration( paramInfo, true, out MetadataDeclaration metadataDeclaration, out TokenType _ );
            return this.GetMetadataMessageLocation( metadataDeclaration );
        }

        private MessageLocation GetMetadataMessageLocation( MetadataDeclaration declaration )
        {
            // Follows OriginalDeclaration until it is null, so the last declaration of the chain,
            // and its module, decide which symbol file is read.
            while ( declaration.OriginalDeclaration != null )
            {
                declaration = declaration.OriginalDeclaration;
            }

            ModuleDeclaration module = declaration.Module;

            try
            {
                SymbolLocationDbReader reader = this.GetReader( module );
                if ( reader == null )
                {
                    return null;
                }

                // Each kind is keyed differently. Parameters and generic parameters use their
                // owner's ID plus an ordinal. Custom attributes use the element they decorate.
                // Fields may be replaced by their automatic property. Other token types give null.
                switch ( declaration.GetTokenType() )
                {
                    case TokenType.ParamDef:
                        var paramDeclaration = (ParameterDeclaration) declaration;
                        return this.GetParameterMessageLocation( reader, paramDeclaration );

                    case TokenType.GenericParam:
                        var typeParameter = (GenericParameterDeclaration) declaration;
                        return this.GetTypeParameterMessageLocation( reader, typeParameter );

                    case TokenType.CustomAttribute:
                        var custom = (CustomAttributeDeclaration) declaration;
                        // An attribute has no position of its own here, so it is reported at the
                        // declaration it is attached to.
                        return this.GetDeclarationMessageLocation( reader, custom.Parent );

                    case TokenType.FieldDef:
                        var fieldDecl = (FieldDefDeclaration) declaration;
                        return this.GetFieldMessageLocation( reader, fieldDecl );

                    case TokenType.TypeDef:
                    case TokenType.MethodDef:
                    case TokenType.Event:
                    case TokenType.Property:
                        return this.GetDeclarationMessageLocation( reader, declaration );

                    default:
                        return null;
                }
            }
            catch ( SymbolLocationDbException )
            {
                // Only SymbolLocationDbException is handled here. Other exceptions propagate to
                // the handler in GetMessageLocation.
                return null;
            }
        }

        private MessageLocation GetDeclarationMessageLocation( SymbolLocationDbReader reader, MetadataDeclaration declarationDef )
        {
            // GetXmlDocId gives null for declarations that cannot write a reflection name, and
            // that value is passed to the reader unchanged.
            string docId = GetXmlDocId( declarationDef );
            FileLinePosition[] locations = reader.GetDeclarationLocations( docId );

            return this.CreateMessageLocation( locations );
        }

        private MessageLocation GetFieldMessageLocation( SymbolLocationDbReader reader, FieldDefDeclaration fieldDef )
        {
            // A non-null result means the field backs an automatic property; for example, in
            // Visual Basic, _Count gives Count. In that case the property's position is reported
            // instead of the field's.
            string? propertyName = this.compilerAdapterService.GetAutomaticPropertyName( fieldDef.Name );

            if ( propertyName != null )
            {
                PropertyDeclaration? property = fieldDef.DeclaringType.FindProperty( propertyName ).Property;

                return this.GetDeclarationMessageLocation( reader, property );
            }
            else
            {
                return this.GetDeclarationMessageLocation( reader, fieldDef );
            }
        }

        private MessageLocation GetParameterMessageLocation( SymbolLocationDbReader reader, ParameterDeclaration paramDecl )
        {
            // Ordinal -1 is the return parameter, which is located at its method rather than by
            // ordinal.
            if ( paramDecl.Ordinal == -1 )
            {
                return this.GetDeclarationMessageLocation( reader, paramDecl.Parent );
            }

            string docId = GetXmlDocId( paramDecl.Parent );
            FileLinePosition[] locations = reader.GetParameterLocations( docId, paramDecl.Ordinal );
            return this.CreateMessageLocation( locations );
        }

        private MessageLocation GetTypeParameterMessageLocation( SymbolLocationDbReader reader, GenericParameterDeclaration paramDecl )
        {
            // Type parameters are keyed by the generic type or method that declares them, plus
            // their ordinal within it.
            string docId = GetXmlDocId( paramDecl.DeclaringGenericDefinition );
            FileLinePosition[] locations = reader.GetTypeParameterLocations( docId, paramDecl.Ordinal );

            return this.CreateMessageLocation( locations );
        }

        private static string GetXmlDocId( IMetadataDeclaration declaration )
        {
            var builder = new StringBuilder();

            if ( !(declaration is IWriteReflectionName writeReflectionName) )
            {
                return null;
            }

            // Writes the name as an XML documentation ID with its kind prefix, curly brackets for
            // generic arguments, no generic definition parameters and no spaces between
            // parameters. The resulting string is the key the reader searches for.
            writeReflectionName.WriteReflectionName( builder,
                                                     ReflectionNameOptions.CurlGenericBrackets | ReflectionNameOptions.IgnoreGenericTypeDefParameters
                                                                                               | ReflectionNameOptions.XmlDoc |
                                                                                               ReflectionNameOptions.XmlDocPrefix
                                                                                               |
                                                                                               ReflectionNameOptions.XmlDocSkipParameterSpaces );

            return builder.ToString();
        }

        private MessageLocation CreateMessageLocation( FileLinePosition[] locations )
        {
            // Only the first position is used. An empty array throws IndexOutOfRangeException,
            // which GetMessageLocation turns into null.
            FileLinePosition flp = locations[0];
            return MessageLocation.Explicit( flp.FilePath, flp.LineStart, flp.CharacterStart, flp.LineEnd, flp.CharacterEnd );
        }

        protected override void Dispose( bool disposing )
        {
            // Disposes every reader opened by GetReader before the base class disposes. The
            // dictionary entries themselves are left in place.
            foreach ( SymbolLocationDbReader reader in this.readers.Values )
            {
                reader.Dispose();
            }

            base.Dispose( disposing );
        }
    }
}
