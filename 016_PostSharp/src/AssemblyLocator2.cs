/*
 * Holds two assembly caches, one for resolved and one for unresolved assemblies, plus options that
 * can be replaced at any time; the getters return the cache objects themselves, so every caller
 * shares the same instances.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

sealed class AssemblyLocator2 
{
  private AssemblyCache resolvedAssemblies;
  private AssemblyCache unresolvedAssemblies;
  private AssemblyLocatorOptions options;

  public AssemblyLocator2( AssemblyLocatorOptions options )
  {
    this.resolvedAssemblies = new AssemblyCache();
    this.unresolvedAssemblies = new AssemblyCache();
    // Options are stored as given, with no null check, through the same setter that callers use
    // later.
    this.SetOptions( options );
  }

  public AssemblyCache GetResolvedAssemblies()
  {
    return this.resolvedAssemblies;
  }

  public AssemblyCache GetUnresolvedAssemblies()
  {
    return this.unresolvedAssemblies;
  }

  public AssemblyLocatorOptions GetOptions()
  {
    return this.options;
  }

  public void SetOptions( AssemblyLocatorOptions options )
  {
    this.options = options;
  }
}
