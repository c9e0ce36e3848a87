/*
 * Tells the user that the requested operation cannot go ahead until the current solution has been
 * saved.
 */
using PostSharp.Sdk;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
	[Immutable]
	internal sealed class SolutionNotSavedException : UserException
	{
		public SolutionNotSavedException()
			: base( "This operation can not be completed until the solution has been saved." )
		{ }
	}
}
