/*
 * Runs the SDK's one-time setup in a fixed order: licensing, the annotation repository task
 * factory, the declaration object table capacity, then the multicast attribute task.
 */
using System.Reflection;
using PostSharp.Hosting.Caching;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk
{
	/// <summary>
	/// Initializes the SDK.
	/// </summary>
	[Obfuscation( Exclude = true, ApplyToMembers = true )]
	static class Initialization
	{

		public static void PreInitialize( bool debugMode )
		{
			LicensingServices.Initialize();
			AnnotationRepositoryTaskFactory.Initialize();
			// Debug mode sets a capacity of 5 instead of 15.
			DeclarationObjectTable.SetCapacity( debugMode ? 5 : 15 );
			MulticastAttributeTask.Initialize();
		}

	}
}
