/*
 * Carries the name, public key token and culture attributes of an assembly identity element as
 * plain strings, filled by XML serialization. None is parsed or checked here, so any of them may
 * be null.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
	
	
	[Serializable]
	[XmlType( AnonymousType = true )]
	public sealed class AssemblyIdentityConfiguration
	{
		
		private string name;
		
		private string publicKeyToken;

		private string culture;
		
		[XmlAttribute( "name" )]
		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}


		[XmlAttribute( "publicKeyToken" )]
		public string PublicKeyToken
		{
			get { return this.publicKeyToken; }
			set { this.publicKeyToken = value; }
		}


		[XmlAttribute( "culture" )]
		public string Culture
		{
			get { return this.culture; }
			set { this.culture = value; }
		}
		
	}
}
