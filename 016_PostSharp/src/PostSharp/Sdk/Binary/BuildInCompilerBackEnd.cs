using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The compiler used by default by PostSharp.
    /// </summary>
    internal sealed class BuildInCompilerBackEnd : BaseCompilerBackend
    {
        /// <summary>
        /// Instanciates a <see cref="BuildInCompilerBackEnd"/>.
        /// </summary>
        public BuildInCompilerBackEnd(CompileTask compileTask)
            : base(compileTask)
        {

        }

        /// <summary>
        /// Compiles the current module.
        /// </summary>
        public override bool Compile(bool sign, StrongNameOptions strongNameOptions, StrongNameKey strongNameKey)
        {
            // The default back end writes the module straight to the target file and reports
            // success whenever no exception escapes.
            ImageWriter imageWriter = new ImageWriter(this.CompileTask.Project.Module,
                this.CompileTask.TargetFile, (ILWriterCompatibility)this.CompileTask.Compatibility,
                strongNameOptions, strongNameKey);

            imageWriter.Write();

            return true;
        }
    }
}
