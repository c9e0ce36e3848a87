/*
 * Task that creates a TypeInitializationManager for the project during Initialize and exposes it
 * through a property. Execute calls Implement on the manager, then disposes it, and reports
 * success.
 */
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectInfrastructure
{
    class TypeInitializationTask : Task, ITypeInitializationService
    {
        protected override void Initialize()
        {
            this.TypeInitializationManager = new TypeInitializationManager(this.Project);
            base.Initialize();
        }

        public TypeInitializationManager TypeInitializationManager { get; private set; }

        public override bool Execute()
        {
            this.TypeInitializationManager.Implement();
            this.TypeInitializationManager.Dispose();

            return true;
        }

    }
}
