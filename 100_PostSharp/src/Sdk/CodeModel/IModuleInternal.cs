using PostSharp.Sdk.Binary;

// ReSharper disable once CheckNamespace
namespace PostSharp.Sdk.CodeModel
{
  internal interface IModuleInternal : IModule
  {
    /// <summary>
    /// Writes this module's reference in IL syntax through the given writer.
    /// </summary>
    void WriteILReference(ILWriter writer);
  }
}
