using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// Chooses the compiler adapter of a module from the language that produced it (<see cref="BaseCompilerAdapter.DetectLanguage"/>):
    /// the project registers it as its <see cref="ICompilerAdapterService"/> and <see cref="ISemanticInfoService"/> once the
    /// module is loaded.
    /// </summary>
    internal static class CompilerAdapterFactory
    {
        public static BaseCompilerAdapter GetCompilerAdapter( ModuleDeclaration module )
        {
            string language = module.AssemblyEnvelope == null ? "C#" : BaseCompilerAdapter.DetectLanguage( module.AssemblyEnvelope );

            switch ( language )
            {
                case "C#":
                    return new CSharpCompilerAdapter( module );

                case "VB":
                    return new VisualBasicCompilerAdapter( module );

                default:
                    return new UnknownCompilerAdapter( module, language );
            }
        }
    }
}
