/*
 * Rebuilds the output configuration file from scratch, writing only
 * configuration/runtime/assemblyBinding, and fills it with dependentAssembly elements copied from
 * each input config. Each input is streamed with an XmlReader. The copy descends from runtime to
 * assemblyBinding to dependentAssembly, and each level reads forward until its own end tag, so the
 * methods share the reader's position. Names are matched case-insensitively, and Execute returns
 * true whenever no exception is thrown.
 */
namespace PostSharp.MSBuild
{
    using System.IO;
    using System.Xml;
    using Microsoft.Build.Framework;

    /// <summary>
    /// Copies binding redirects from the binding configuration file to the final application configuration file.
    /// Only the assemblyBinding section is copied.
    /// </summary>
    public sealed class PostSharp30CopyBindingRedirects : BaseTask
    {
        /// <summary>
        /// Gets or sets the list of configuration files where the binding configurations can be found.
        /// </summary>
        public ITaskItem[] InputAppConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the final configuration file where the binding configurations should be copied.
        /// </summary>
        [Required]
        public string OutputAppConfigFile { get; set; }

        /// <inheritdoc />
        public override bool Execute()
        {
            WriteConfigFile();

            return true;
        }

        private void WriteConfigFile()
        {
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings { Indent = true };

            // FileMode.Create truncates any existing output, and the file is written even with no
            // inputs, leaving an empty assemblyBinding element.
            using (Stream fileStream = File.Open(this.OutputAppConfigFile, FileMode.Create, FileAccess.Write))
            using (XmlWriter xmlWriter = XmlWriter.Create(fileStream, xmlWriterSettings))
            {
                xmlWriter.WriteStartDocument();

                xmlWriter.WriteStartElement("configuration");
                xmlWriter.WriteStartElement("runtime");
                xmlWriter.WriteStartElement("assemblyBinding", "urn:schemas-microsoft-com:asm.v1");

                if (this.InputAppConfigFile != null)
                {
                    foreach (var item in this.InputAppConfigFile)
                    {
                        this.CopyBindingRedirects(item.ItemSpec, xmlWriter);
                    }
                }

                // Closes assemblyBinding, runtime and configuration, in reverse order of opening.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndDocument();
            }
        }

        private void CopyBindingRedirects(string inputConfigFile, XmlWriter targetWriter)
        {
            // Blank item specs are skipped instead of being opened.
            if (string.IsNullOrWhiteSpace(inputConfigFile))
                return;

            using (Stream fileStream = File.Open(inputConfigFile, FileMode.Open, FileAccess.Read))
            using (XmlReader inputReader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                while (inputReader.Read())
                {
                    if (inputReader.NodeType == XmlNodeType.Element)
                    {
                        // An empty <runtime/> is skipped because it has no end tag, and the inner
                        // loop would otherwise read to the end of the file looking for one. Name
                        // includes any prefix, so prefixed elements do not match.
                        if (!inputReader.IsEmptyElement && StringEquals(inputReader.Name, "runtime"))
                        {
                            // This reads up to </runtime>, after which the outer loop resumes, so
                            // every runtime section in the file is copied.
                            while (inputReader.Read())
                            {
                                if (inputReader.NodeType == XmlNodeType.EndElement && StringEquals(inputReader.Name, "runtime"))
                                    break;
                                else if (inputReader.NodeType == XmlNodeType.Element && !inputReader.IsEmptyElement && StringEquals(inputReader.Name, "assemblyBinding"))
                                    this.CopyAssemblyBindingSection(inputReader, targetWriter);
                            }
                        }
                    }
                }
            }
        }

        private void CopyAssemblyBindingSection(XmlReader inputReader, XmlWriter targetWriter)
        {
            while (inputReader.Read())
            {
                if (inputReader.NodeType == XmlNodeType.EndElement && StringEquals(inputReader.Name, "assemblyBinding"))
                    return;
                else if (inputReader.NodeType == XmlNodeType.Element && !inputReader.IsEmptyElement && StringEquals(inputReader.Name, "dependentAssembly"))
                    CopyDependentAssemblyNode(inputReader, targetWriter);
            }
        }

        private void CopyDependentAssemblyNode(XmlReader inputReader, XmlWriter targetWriter)
        {
            // Only the element name is written; the attributes of dependentAssembly itself are not
            // copied.
            targetWriter.WriteStartElement(inputReader.Name);

            while (inputReader.Read())
            {
                if (inputReader.NodeType == XmlNodeType.EndElement && StringEquals(inputReader.Name, "dependentAssembly"))
                    break;

                if (inputReader.NodeType == XmlNodeType.Element)
                {
                    targetWriter.WriteStartElement(inputReader.Name);

                    targetWriter.WriteAttributes(inputReader, false);

                    // An empty element produces no EndElement node, so it is closed right away; a
                    // non-empty one is closed when its end tag arrives below. Text and comment
                    // nodes are not copied.
                    if (inputReader.IsEmptyElement)
                        targetWriter.WriteEndElement();
                }
                else if (inputReader.NodeType == XmlNodeType.EndElement)
                {
                    targetWriter.WriteEndElement();
                }

            }

            // Closes the dependentAssembly opened at the start of this method.
            targetWriter.WriteEndElement();
        }


        private static bool StringEquals(string a, string b)
        {
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
