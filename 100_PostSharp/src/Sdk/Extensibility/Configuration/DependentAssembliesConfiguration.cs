/*
 * Holds a set of dependentAssembly binding entries together with Import entries that name further
 * sources of bindings. FileName is excluded from XML and carries the source file name internally.
 * Both collections have setters, so they can be replaced wholesale, and the Import elements are
 * bound without the assembly-binding namespace.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class DependentAssembliesConfiguration
    {
        private DependentAssemblyConfigurationCollection dependentAssemblies =
            new DependentAssemblyConfigurationCollection();

        private ImportAssemblyBindingsConfigurationCollection importAssemblyBindings =
            new ImportAssemblyBindingsConfigurationCollection();

        [XmlElement( "dependentAssembly", Namespace = "urn:schemas-microsoft-com:asm.v1" )]
        public DependentAssemblyConfigurationCollection DependentAssemblies
        {
            get { return this.dependentAssemblies; }
            set { this.dependentAssemblies = value; }
        }

        [XmlElement("Import")]
        public ImportAssemblyBindingsConfigurationCollection ImportAssemblyBindings
        {
            get => this.importAssemblyBindings;
            set => this.importAssemblyBindings = value;
        }

        [XmlIgnore]
        internal string FileName { get; set; }
    }
}
