/*
 * Takes an MSBuild ProjectCollection and reports inconsistent package dependencies as a map from
 * DTE project to a list of DependencySpec.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Services.NuGet.Bridge;
using Microsoft.Build.Evaluation;

namespace PostSharp.VisualStudio.Services.NuGet
{
	internal interface IPackageDependencyManager
	{
		Dictionary<EnvDTE.Project, List<DependencySpec>> FindInconsistentPackageDependencies ( ProjectCollection projectCollection );
	}
}
