using System.Reflection;
using System.Security;
using System.Security.Permissions;
using PostSharp.Hosting.Shadowing;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{
	/// <summary>
	/// Base class for all classes that provide access to a strong-name signing API.
	/// </summary>
	[Obfuscation( Exclude = true )]
	abstract class StrongNameApi
	{
		/// <summary>
		/// Gets a public key associated to a public key token.
		/// </summary>
		[Obfuscation( Exclude = true )]
		public abstract StrongNameKeyInfo GetKeyInfo( ContextInfo token );

		/// <summary>
		/// Signs a given file.
		/// </summary>
		[Obfuscation( Exclude = true )]
		public abstract byte[] Sign( string path, ContextInfo key, StrongNameFlags flags );
	}
}
