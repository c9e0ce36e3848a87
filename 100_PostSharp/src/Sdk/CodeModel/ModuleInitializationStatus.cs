/*
 * The stages of loading a module, valued from None (0) to Initialized (4).
 */
namespace PostSharp.Sdk.CodeModel
{
    internal enum ModuleInitializationStatus
    {
        None,
        ManifestLoaded,
        ReferencesImported,
        TypesImported,
        Initialized
    }
}
