/*
 * Compiler back end that writes the compile task's project module to its target file through
 * PeWriter, using the given PE and strong-name options.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Binary
{
    internal sealed class BuildInCompilerBackEnd : BaseCompilerBackend
    {
        public BuildInCompilerBackEnd(CompileTask compileTask) : base(compileTask)
        {
        }

        public override bool Compile(PeWriterOptions options, StrongNameOptions strongNameOptions, StrongNameKey strongNameKey)
        {
            using (PeWriter writer = new PeWriter(this.CompileTask.Project.Module, options, strongNameOptions,
                strongNameKey))
            {
                // The writer is disposed after writing, and its WriteToDisk result becomes
                // Compile's result.
                return writer.WriteToDisk(this.CompileTask.TargetFile);
            }
        }
    }
}
