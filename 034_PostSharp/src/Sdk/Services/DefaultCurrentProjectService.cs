/*
 * Registers one instance as the ICurrentProjectService through its static constructor, which a
 * call to Initialize triggers, and reports the full name of the current project's target assembly.
 */
using PostSharp.Platform;

namespace PostSharp.Sdk.Services
{
    internal class DefaultCurrentProjectService : ICurrentProjectService, ISystemService
    {
        public static void Initialize() { }

        static DefaultCurrentProjectService()
        {
            SystemServiceLocator.SetService<ICurrentProjectService>( new DefaultCurrentProjectService(), true );
        }

        private DefaultCurrentProjectService() { }

        string ICurrentProjectService.GetTargetAssemblyName()
        {
            return PostSharp.Extensibility.PostSharpEnvironment.CurrentProject.TargetAssembly.FullName;
        }
    }
}
