/*
 * Pairs the parameters of one project run with the module load strategy to use for it. Both are
 * fixed at construction and exposed read-only, and either may be null because nothing checks them.
 */
using System;

namespace PostSharp.Sdk.Extensibility
{
   [Serializable]
	public sealed class ProjectInvocation
   {

      private readonly ProjectInvocationParameters invocationParameters;

      private readonly ModuleLoadStrategy moduleLoadStrategy;

		public ProjectInvocation( ProjectInvocationParameters invocationParameters, ModuleLoadStrategy moduleLoadStrategy)
		{
         this.invocationParameters = invocationParameters;
         this.moduleLoadStrategy = moduleLoadStrategy;
		}

      public ModuleLoadStrategy ModuleLoadStrategy
      {
         get { return this.moduleLoadStrategy; }
      }

      public ProjectInvocationParameters InvocationParameters
      {
         get { return this.invocationParameters; }
      }

	}
}
