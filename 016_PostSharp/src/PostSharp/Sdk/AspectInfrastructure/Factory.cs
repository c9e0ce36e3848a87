/*
 * Builds a new TImplementation through its parameterless constructor on each Create call and
 * returns it as TInterface.
 */
namespace PostSharp.Sdk.AspectInfrastructure {
    public sealed class Factory<TInterface, TImplementation> : IFactory<TInterface>
      where TImplementation : TInterface, new() {
      public TInterface Create() {
        return new TImplementation();
      }
    }
}
