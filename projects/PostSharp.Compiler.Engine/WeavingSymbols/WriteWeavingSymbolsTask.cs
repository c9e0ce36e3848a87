using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.WeavingSymbols
{
    /// <summary>
    /// Writes the weaving-symbol file of the project (<c>{$SymbolFile}</c>): the assembly written, and the annotations
    /// that the weaver's tasks pushed through <see cref="IWeavingSymbolsService"/> (declaration, annotation type,
    /// source, description).
    /// </summary>
    public sealed class WriteWeavingSymbolsTask : Task, IWeavingSymbolsService
    {
        private readonly List<XElement> annotations = new List<XElement>();

        /// <summary>
        /// Gets or sets the path of the symbol file.
        /// </summary>
        public string TargetFile { get; set; }

        public void PushAnnotation( object declaration, Type annotationType, object annotationSource, string description )
        {
            this.annotations.Add( new XElement( "Annotation",
                                                new XAttribute( "Declaration", declaration?.ToString() ?? "" ),
                                                new XAttribute( "Type", annotationType?.FullName ?? "" ),
                                                annotationSource == null ? null : new XAttribute( "Source", annotationSource.ToString() ),
                                                description == null ? null : new XAttribute( "Description", description ) ) );
        }

        public override bool Execute()
        {
            if ( string.IsNullOrEmpty( this.TargetFile ) )
                return true;

            CoreTrace.ProjectLoader?.WriteLine( "Writing the weaving symbols to {0}.", this.TargetFile );

            XDocument document = new XDocument(
                new XElement( "WeavingSymbols",
                              new XAttribute( "Assembly", this.Project.Module?.AssemblyManifest?.ToString() ?? "" ),
                              this.annotations ) );

            try
            {
                string directory = Path.GetDirectoryName( Path.GetFullPath( this.TargetFile ) );
                Directory.CreateDirectory( directory );
                document.Save( this.TargetFile );
                return true;
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                CoreMessageSource.Instance.Write( MessageLocation.Explicit( this.TargetFile ), SeverityType.Error, "PS0019", "WriteWeavingSymbols", this.TargetFile, e.Message );
                return false;
            }
        }
    }
}
