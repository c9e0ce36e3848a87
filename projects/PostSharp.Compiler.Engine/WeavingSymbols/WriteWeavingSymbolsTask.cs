/*
 * Builds one XML document from the module's weaving symbols and from the annotations that tasks
 * pushed, then saves it to TargetFile. PushAnnotation calls only reach the file if they come
 * before Execute, because Execute reads the list while it builds the document. Execute looks up
 * the module's SymAspectModule without creating it, so a module that has none still gets a file
 * with the Assembly attribute and the pushed annotations. Null values become absent attributes,
 * never empty ones. A failure to create the folder or write the file is reported as error PS0019,
 * and Execute then returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.WeavingSymbols
{
    /// <summary>
    /// Writes the weaving-symbol file of the project (<c>{$SymbolFile}</c>), an XML document: the assembly written, the
    /// module's weaving symbols (<see cref="SymAspectModule"/>: aspect usages with their instances and join points,
    /// annotations, evolutions, counts), and the annotations that tasks pushed through
    /// <see cref="IWeavingSymbolsService"/> (declaration, annotation type, source, description).
    /// </summary>
    public sealed class WriteWeavingSymbolsTask : Task, IWeavingSymbolsService
    {
        /// <summary>
        /// Pushed annotations, in push order; Execute appends them after all the module's symbols,
        /// as the last children of the root.
        /// </summary>
        private readonly List<XElement> annotations = new List<XElement>();

        /// <summary>
        /// Gets or sets the path of the symbol file.
        /// </summary>
        public string TargetFile { get; set; }

        /// <summary>
        /// Declaration and Type are always written, as an empty string when null. Source and
        /// Description are left out when null, because XElement skips null content.
        /// </summary>
        public void PushAnnotation( object declaration, Type annotationType, object annotationSource, string description )
        {
            this.annotations.Add( new XElement( "Annotation",
                                                new XAttribute( "Declaration", declaration?.ToString() ?? "" ),
                                                new XAttribute( "Type", annotationType?.FullName ?? "" ),
                                                annotationSource == null ? null : new XAttribute( "Source", annotationSource.ToString() ),
                                                description == null ? null : new XAttribute( "Description", description ) ) );
        }

        /// <summary>
        /// A null value gives a null attribute, which XElement skips, so it never writes an empty
        /// one. For example, LinesOfCodeAvoided null writes nothing and 3 writes "3"; a null int?
        /// boxes to null.
        /// </summary>
        private static XAttribute Attribute( string name, object value ) => value == null ? null : new XAttribute( name, value.ToString() );

        /// <summary>
        /// Nests AspectInstance elements under the usage and JoinPoint elements under each
        /// instance. Origin prefers the SymAspectOrigin over the declaration; the object cast lets
        /// ?? combine the two types. IsValid is always written, as true or false. Semantic is left
        /// out when it is None.
        /// </summary>
        private static XElement WriteAspectUsage( SymAspectUsage usage )
        {
            return new XElement( "AspectUsage",
                                 Attribute( "AspectType", usage.AspectType ),
                                 Attribute( "Origin", (object) usage.Origin ?? usage.OriginDeclaration ),
                                 usage.Instances.Select( instance => new XElement( "AspectInstance",
                                                                                   Attribute( "Declaration", instance.TargetElement ),
                                                                                   new XAttribute( "IsValid", instance.IsValid ),
                                                                                   instance.JoinPoints.Select( joinPoint => new XElement( "JoinPoint",
                                                                                       Attribute( "Declaration", joinPoint.TargetElement ),
                                                                                       joinPoint.Semantic == MethodSemantics.None ? null : Attribute( "Semantic", joinPoint.Semantic ),
                                                                                       Attribute( "AspectType", joinPoint.AspectType ),
                                                                                       Attribute( "Description", joinPoint.Description ),
                                                                                       Attribute( "LinesOfCodeAvoided", joinPoint.LinesOfCodeAvoided ) ) ) ) ) );
        }

        public override bool Execute()
        {
            // Without a path the task does nothing and still succeeds.
            if ( string.IsNullOrEmpty( this.TargetFile ) )
                return true;

            CoreTrace.ProjectLoader?.WriteLine( "Writing the weaving symbols to {0}.", this.TargetFile );

            // Passing false means writing the file never creates symbols for a module that had
            // none.
            SymAspectModule symbols = this.Project.Module == null ? null : SymAspectModule.GetInstance( this.Project.Module, false );

            // When symbols is null, that content is null and skipped. Otherwise the object array
            // is flattened in order: the three counts, the usages, the module's annotations, then
            // the evolutions.
            XDocument document = new XDocument(
                new XElement( "WeavingSymbols",
                              new XAttribute( "Assembly", this.Project.Module?.AssemblyManifest?.ToString() ?? "" ),
                              symbols == null
                                  ? null
                                  : new object[]
                                  {
                                      new XAttribute( "LinesOfCode", symbols.LinesOfCodeCount ),
                                      new XAttribute( "PostSharpLinesOfCode", symbols.PostSharpLinesOfCodeCount ),
                                      new XAttribute( "EnhancedTypes", symbols.EnhancedTypesCount ),
                                      symbols.AspectUsages.Select( WriteAspectUsage ),
                                      symbols.Annotations.Select( a => new XElement( "Annotation", Attribute( "Declaration", a.TargetElement ), Attribute( "Source", a.Source ),
                                                                                     Attribute( "Value", a.Value ), Attribute( "Description", a.Description ) ) ),
                                      symbols.Evolutions.Select( e => new XElement( "Evolution", Attribute( "Source", e.Source ), Attribute( "Kind", e.Kind ),
                                                                                    Attribute( "Target", e.Target ) ) )
                                  },
                              this.annotations ) );

            try
            {
                // The full path makes sure a bare file name such as "symbols.xml" still gives a
                // folder. GetDirectoryName of the bare name would be empty, and CreateDirectory
                // rejects an empty path; for a folder that already exists it does nothing.
                string directory = Path.GetDirectoryName( Path.GetFullPath( this.TargetFile ) );
                Directory.CreateDirectory( directory );
                document.Save( this.TargetFile );
                return true;
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                // Only I/O and access errors are turned into a message located at the file; any
                // other exception leaves Execute.
                CoreMessageSource.Instance.Write( MessageLocation.Explicit( this.TargetFile ), SeverityType.Error, "PS0019", "WriteWeavingSymbols", this.TargetFile, e.Message );
                return false;
            }
        }
    }
}
