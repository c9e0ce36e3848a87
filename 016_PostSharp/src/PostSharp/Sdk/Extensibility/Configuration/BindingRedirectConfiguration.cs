/*
 * Carries one binding redirect read from XML attributes: the old version, and the new version,
 * public key token and name it maps to. All four stay raw strings with no parsing or checking, so
 * a missing attribute leaves its property null.
 */
using System;
using System.Xml.Serialization;


namespace PostSharp.Sdk.Extensibility.Configuration
{
	[Serializable]
	[XmlType( AnonymousType = true )]
	public sealed class BindingRedirectConfiguration
	{
		
		private string oldVersion;
		
		private string newVersion;
		
		private string newPublicKeyToken;
		
		private string newName;
		
		[XmlAttribute( "oldVersion" )]
		public string OldVersion
		{
			get { return this.oldVersion; }
			set { this.oldVersion = value; }
		}
		
		
		[XmlAttribute( "newVersion" )]
		public string NewVersion
		{
			get { return this.newVersion; }
			set { this.newVersion = value; }
		}
		
		
		[XmlAttribute( "newPublicKeyToken" )]
		public string NewPublicKeyToken
		{
			get { return this.newPublicKeyToken; }
			set { this.newPublicKeyToken = value; }
		}
		
		
		[XmlAttribute( "newName" )]
		public string NewName
		{
			get { return this.newName; }
			set { this.newName = value; }
		}
	}
}
