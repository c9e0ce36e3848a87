/*
 * Task that builds a TypeInitializationManager for its project when initialized, then has it
 * implement types on execution, always reporting success.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.Extensibility;

internal class TypeInitializationService : Task, ITypeInitializationService
{
  protected override void Initialize()
  {
    this.TypeInitializationManager = new TypeInitializationManager(this.Project);
    base.Initialize();
  }

  public TypeInitializationManager TypeInitializationManager { get; private set; }

  public override bool Execute()
  {
    // Initialize must have run first, since the manager stays null until then.
    this.TypeInitializationManager.ImplementTypes();
    return true;
  }
}
