/*
 * Declares the XML-serializable configuration model. ApplicationConfiguration is the root element,
 * and the other classes are anonymous XML types for source files, plug-in references and services.
 * Each collection class is a MarshalByRefList of its element type. SourceConfiguration resolves
 * its path against the file of the configuration root and reports an error when the path is
 * missing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlRoot( ElementName = "Configuration", Namespace = "http://schemas.postsharp.org/1.0/configuration" )]
    public sealed class ApplicationConfiguration : BaseConfiguration
    {
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class SearchPathConfigurationCollection : MarshalByRefList<SearchPathConfiguration>
    {
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class SourceConfiguration : ConfigurationElement
    {
        [XmlAttribute( "SourceFile" )]
        public string SourceFile
        {
            get { return this.path; }
            set
            {
                this.path = value;
            }
        }


        /// <summary>
        /// Not serialized; it is computed on every read. Example: with Root.FileName
        /// "C:\p\app.psproj" and SourceFile "src\a.cs", the result is "C:\p\src\a.cs". A rooted
        /// SourceFile comes back unchanged from Path.Combine.
        /// </summary>
        [XmlIgnore]
        public string FullPath
        {
            get
            {
                return Path.Combine( System.IO.Path.GetDirectoryName( this.Root.FileName ),
                                     this.path );
            }
        }

        public override bool Validate()
        {
            // A null or empty SourceFile fails validation. Error PS0039 is written at the location
            // of the root configuration file and false is returned, so the caller sees the failure
            // both as a message and as the result.
            if ( string.IsNullOrEmpty( this.path ) )
            {
                CoreMessageSource.Instance.Write( MessageLocation.Explicit( this.Root.FileName ),
                                               SeverityType.Error, "PS0039" );
                return false;
            }

            return true;
        }

        private string path;
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class UsingConfiguration : ConfigurationElement
    {
        public UsingConfiguration()
        {
            Condition = null;
        }

        [XmlAttribute( "PlugInFile" )]
        public string PlugInFile { get; set; }

        [XmlAttribute( "File" )]
        public string File { get; set; }

        [XmlAttribute( "ProjectName" )]
        public string ProjectName { get; set; }

        [XmlAttribute( "Condition" )]
        public string Condition { get; set; }
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class UsingConfigurationCollection : MarshalByRefList<UsingConfiguration>
    {
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class ServiceConfiguration : ConfigurationElement
    {
        public ServiceConfiguration()
        {
        }

        public ServiceConfiguration( string typeName, string assemblyFile )
        {
            this.TypeName = typeName;
            this.AssemblyFile = assemblyFile;
        }

        /// <summary>
        /// Used for services built in code, so TypeName and AssemblyFile stay null.
        /// CreateServiceDelegate is XmlIgnore with a private setter, so only this constructor sets
        /// it, never the XML reader.
        /// </summary>
        public ServiceConfiguration( CreateServiceDelegate createServiceDelegate )
        {
            this.CreateServiceDelegate = createServiceDelegate;
        }

        [XmlIgnore]
        public CreateServiceDelegate CreateServiceDelegate { get; private set; }

        [XmlAttribute]
        public string TypeName { get; set; }

        [XmlAttribute]
        public string AssemblyFile { get; set; }

        [XmlAttribute( )]
        public string Condition { get; set; }
    }

    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class ServiceConfigurationCollection : MarshalByRefList<ServiceConfiguration>
    {
    }
}
