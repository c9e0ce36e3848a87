using System;
using System.Xml.Serialization;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class SearchPathConfiguration
    {
        private string directory;

        private string file;

        private string condition;

        private string referenceDirectory;


        public SearchPathConfiguration()
        {
        }

        public SearchPathConfiguration(string directory)
        {
            this.directory = directory;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("Directory")]
        public string Directory
        {
            get
            {
                return this.directory;
            }
            set
            {
                this.directory = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute("File")]
        public string File
        {
            get
            {
                return this.file;
            }
            set
            {
                this.file = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Condition
        {
            get
            {
                return this.condition;
            }
            set
            {
                this.condition = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ReferenceDirectory
        {
            get
            {
                return this.referenceDirectory;
            }
            set
            {
                this.referenceDirectory = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class SearchPathConfigurationCollection : MarshalByRefList<SearchPathConfiguration>
    {
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class SourceConfiguration : ConfigurationElement
    {

        private string sourceFile;

        [System.Xml.Serialization.XmlAttributeAttribute("SourceFile")]
        public string SourceFile
        {
            get
            {
                return this.sourceFile;
            }
            set
            {
                this.sourceFile = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string FullPath
        {
            get
            {
                return System.IO.Path.Combine( System.IO.Path.GetDirectoryName(this.Root.FileName), this.sourceFile );
            }
        }

        public override bool Validate()
        {
            if ( string.IsNullOrEmpty(this.sourceFile) )
            {
                CoreMessageSource.Instance.Write(MessageLocation.Explicit( this.Root.FileName), SeverityType.ConfigurationError, "PS0039");
                return false;
            }

            return true;
        }
    }


    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class UsingConfigurationCollection : MarshalByRefList<UsingConfiguration>
    {
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class ServiceConfiguration : ConfigurationElement
    {

        private CreateServiceDelegate createServiceDelegate;

        private string typeName;

        private string assemblyFile;
        private string condition;
        

        public ServiceConfiguration()
        { }

        public ServiceConfiguration( string typeName, string assemblyFile )
        {
            this.TypeName = typeName;
            this.AssemblyFile = assemblyFile;
        }

        public ServiceConfiguration( CreateServiceDelegate createServiceDelegate )
        {
            this.CreateServiceDelegate = createServiceDelegate;
        }

        [System.Xml.Serialization.XmlIgnore()]
        public CreateServiceDelegate CreateServiceDelegate
        {
            get
            {
                return this.createServiceDelegate;
            }
            private set
            {
                this.createServiceDelegate = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TypeName
        {
            get
            {
                return this.typeName;
            }
            set
            {
                this.typeName = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string AssemblyFile
        {
            get
            {
                return this.assemblyFile;
            }
            set
            {
                this.assemblyFile = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Condition
        {
            get
            {
                return this.condition;
            }
            set
            {
                this.condition = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class ServiceConfigurationCollection : MarshalByRefList<ServiceConfiguration>
    {
    }
}
