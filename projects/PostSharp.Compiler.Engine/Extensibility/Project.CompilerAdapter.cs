using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.Extensibility
{
    // The loading step registers the adapter of the module's compiler (CompilerAdapterFactory: C#, Visual Basic or an
    // unknown language) as the project's ICompilerAdapterService and ISemanticInfoService, which 100's aspect weavers,
    // message formatter and transformations ask for.
    public sealed partial class Project
    {
        private void OnModuleLoaded()
        {
            BaseCompilerAdapter adapter = CompilerAdapterFactory.GetCompilerAdapter( this.Module );
            this.AddService<ICompilerAdapterService>( adapter );
            this.AddService<ISemanticInfoService>( adapter );
        }
    }
}
