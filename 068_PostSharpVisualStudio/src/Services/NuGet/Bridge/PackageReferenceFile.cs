/*
 * Bridge to a NuGet package reference file; its references come back as a non-generic IEnumerable,
 * so each element needs a cast.
 */
using System.Collections.Generic;
using System.Collections;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
	[TypeMapping( "NuGet.PackageReferenceFile, NuGet.Core" )]
	interface PackageReferenceFile
	{
		IEnumerable GetPackageReferences();
	}
}
