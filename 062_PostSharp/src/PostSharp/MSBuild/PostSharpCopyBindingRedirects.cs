/*
 * Merges the assembly binding redirects of any number of configuration files into one newly
 * written file. WriteConfigFile writes a configuration, runtime and assemblyBinding wrapper.
 * Inside it, CopyBindingRedirects reads each input forward-only, descending through runtime and
 * assemblyBinding to each dependentAssembly. CopyDependentAssemblyNode then writes that element
 * tree into the open wrapper. Element names are compared case-insensitively on their qualified
 * names, and only elements and their attributes are carried over, so text and comments are
 * dropped.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Xml;

namespace PostSharp.MSBuild
{
    public sealed class PostSharpCopyBindingRedirects : BaseTask
    {
        public ITaskItem[] InputFiles { get; set; }

        [Required]
        public string OutputFile { get; set; }

        /// <summary>
        /// Always returns true; an unreadable or malformed input surfaces as an exception from the
        /// XML reader, not as a false result.
        /// </summary>
        public override bool Execute()
        {
            this.WriteConfigFile();
            return true;
        }

        private void WriteConfigFile()
        {
            var settings = new XmlWriterSettings {Indent = true};
            // The output is truncated on every run; with no inputs it still holds the empty
            // wrapper.
            using (var stream = File.Open( this.OutputFile, FileMode.Create, FileAccess.Write))
            {
                using (var writer = XmlWriter.Create( stream, settings ))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("configuration");
                    writer.WriteStartElement("runtime");
                    writer.WriteStartElement("assemblyBinding", "urn:schemas-microsoft-com:asm.v1");

                    if ( this.InputFiles != null )
                    {
                        foreach ( var inputConfig in this.InputFiles )
                        {
                            this.CopyBindingRedirects( inputConfig.ItemSpec, writer );
                        }                        
                    }

                    // These three calls close assemblyBinding, runtime and configuration, matching
                    // the three start calls above.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        private void CopyBindingRedirects(string inputConfigFile, XmlWriter targetWriter)
        {
            // Blank item specs are skipped rather than passed to the reader.
            if ( string.IsNullOrWhiteSpace( inputConfigFile ) )
            {
                return;
            }

            using ( var inputReader = new XmlTextReader( inputConfigFile ) )
            {
                // Prevent DTD parsing, it could break the entire build
                inputReader.DtdProcessing = DtdProcessing.Ignore; 

                while ( inputReader.Read() )
                {
                    // An empty runtime element has no end tag. The inner loop would then never
                    // meet its stop condition and would scan the rest of the document, so such
                    // elements are excluded here.
                    if ( inputReader.NodeType == XmlNodeType.Element && !inputReader.IsEmptyElement && StringEquals( inputReader.Name, "runtime" ) )
                    {                        
                        while ( inputReader.Read() )
                        {
                            if ( inputReader.NodeType == XmlNodeType.EndElement && StringEquals( inputReader.Name, "runtime" ) )
                            {
                                break;
                            }

                            // The helper consumes everything through the assemblyBinding end tag.
                            // This loop then resumes after it and can find further assemblyBinding
                            // sections in the same runtime.
                            if ( inputReader.NodeType == XmlNodeType.Element && !inputReader.IsEmptyElement && StringEquals( inputReader.Name, "assemblyBinding" ) )
                            {
                                CopyAssemblyBindingSection( inputReader, targetWriter );
                            }
                        }
                    }
                }
            }
        }

        private static void CopyAssemblyBindingSection(XmlReader inputReader, XmlWriter targetWriter)
        {
            while ( inputReader.Read() )
            {
                if ( inputReader.NodeType == XmlNodeType.EndElement && StringEquals( inputReader.Name, "assemblyBinding" ) )
                {
                    break;
                }

                if (inputReader.NodeType == XmlNodeType.Element && !inputReader.IsEmptyElement && StringEquals(inputReader.Name, "dependentAssembly"))
                {
                    CopyDependentAssemblyNode( inputReader, targetWriter );
                }
            }
        }

        /// <summary>
        /// Expects the reader on a non-empty dependentAssembly start tag; only that element's name
        /// is written, not its attributes. The loop then mirrors nested start and end tags until
        /// the matching end tag. Child elements that are empty are closed at once because the
        /// reader reports no separate end node for them. For example, &lt;bindingRedirect .../&gt;
        /// becomes a start element with its attributes plus an immediate end.
        /// </summary>
        private static void CopyDependentAssemblyNode(XmlReader inputReader, XmlWriter targetWriter)
        {
            targetWriter.WriteStartElement(inputReader.Name);

            while (inputReader.Read())
            {
                if (inputReader.NodeType == XmlNodeType.EndElement && StringEquals(inputReader.Name, "dependentAssembly"))
                {
                    break;
                }

                if (inputReader.NodeType == XmlNodeType.Element)
                {
                    targetWriter.WriteStartElement(inputReader.Name);
                    targetWriter.WriteAttributes(inputReader, false);
                    if (inputReader.IsEmptyElement)
                    {
                        targetWriter.WriteEndElement();
                    }
                }
                else if ( inputReader.NodeType == XmlNodeType.EndElement )
                {
                    targetWriter.WriteEndElement();
                }
            }

            // Closes the dependentAssembly opened before the loop, because the end tag that
            // stopped the loop was not written.
            targetWriter.WriteEndElement();
        }

        private static bool StringEquals( string a, string b )
        {
            return string.Equals( a, b, StringComparison.OrdinalIgnoreCase );
        }
    }
}
