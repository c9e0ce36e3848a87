/*
 * Describes one Import element. File and Select hold the text of their attributes as unparsed
 * strings, and either is null when its attribute is absent.
 */
using System;
using System.Xml.Serialization;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Configuration
{
 	
	[Serializable]
	[XmlType( AnonymousType = true )]
	public sealed class ImportAssemblyBindingsConfiguration
	{
		
		private string tagRef;
		
		private string select;
		
		[XmlAttribute( "File" )]
		public string File
		{
			get { return this.tagRef; }
			set { this.tagRef = value; }
		}


		[XmlAttribute( "Select" )]
		public string Select 
		{
			get { return this.select; }
			set { this.select = value;}
		}
	}
}
