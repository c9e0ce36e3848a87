using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Base of the back ends that write the final module; derived classes implement Compile.
    /// </summary>
    internal abstract class BaseCompilerBackend
    {

        protected BaseCompilerBackend(CompileTask compileTask)
        {
            CompileTask = compileTask;
        }

        /// <summary>
        /// Compiles the current module.
        /// </summary>
        /// <returns><b>true</b> if the compilation has succeeeded, <b>false</b> if it has failed.</returns>
        public abstract bool Compile(PeWriterOptions options, StrongNameOptions strongNameOptions, StrongNameKey strongNameKey);

        /// <summary>
        /// Gets the compiler task.
        /// </summary>
        public CompileTask CompileTask
        {
            get;
            private set;
        }

        /// <summary>
        /// Checks that a file is writable.
        /// </summary>
        /// <param name="fileName"></param>
        /// <exception cref="BuildProcessFailed">The file is not writable.</exception>
        protected static void CheckWritableFile(string fileName)
        {
            // Writability is proven by creating and deleting the real file, so any existing file
            // at this path is deleted first.
            try
            {
                // Check writability.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                StreamWriter writer = File.CreateText(fileName);
                writer.Close();
                File.Delete(fileName);

                CoreTrace.CompileTask?.WriteLine("The file {{{0}}} is writable.", fileName);
            }
            catch (SystemException ex)
            {
                // A failure is reported as a fatal message with the path and the system error
                // text; no exception is rethrown from here.
                CoreMessageSource.Instance.Write(SeverityType.Fatal, "PS0066", new object[] { fileName, ex.Message });
            }
        }

        /// <summary>
        /// Creates a directory if it does not already exist.
        /// </summary>
        /// <param name="directory">Path of the directory to be created.</param>
        protected void CreateDirectory(string directory)
        {
            try
            {
                // Directory.CreateDirectory does nothing when the directory already exists, so
                // repeated calls are harmless.
                Directory.CreateDirectory(directory);
            }
            catch (SystemException ex)
            {
                CoreMessageSource.Instance.Write(SeverityType.Fatal, "PS0019", new object[] { this.CompileTask.GetType().Name, directory, ex.Message });
            }
        }
    }
}
