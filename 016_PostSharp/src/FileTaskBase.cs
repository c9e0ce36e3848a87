/*
 * Base for tasks that write files during a compile: it keeps the CompileTask passed at
 * construction and offers two file-system checks that report any SystemException as a fatal
 * message through CoreMessageSource instead of letting it propagate.
 */
using System;
using System.IO;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

internal abstract class FileTaskBase
{
    private CompileTask compileTask;
    public abstract bool Execute(CallSiteInfo input, ContextInfo output);

    protected FileTaskBase(CompileTask compileTask)
    {
        this.SetCompileTask( compileTask );
    }

    public CompileTask GetCompileTask()
    {
        return this.compileTask;
    }

    private void SetCompileTask(CompileTask value)
    {
        this.compileTask = value;
    }

    /// <summary>
    /// Probes whether path can be written by deleting any file already there, creating an empty
    /// text file, closing it and deleting it again, so an existing file at path is gone afterwards;
    /// any SystemException becomes fatal message PS0066 with the path and the exception text.
    /// </summary>
    protected static void VerifyFileWritable(string path)
    {
        try
        {

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            StreamWriter sw = File.CreateText(path);
            sw.Close();
            File.Delete(path);
        }
        catch (SystemException e)
        {
            CoreMessageSource.Instance.Write(
                MessageLocation.Unknown, SeverityType.Fatal, "PS0066",
                path, e.Message );
        }
    }

    /// <summary>
    /// A failure is reported as fatal PS0019 together with the name of the compile task's type, the
    /// path and the exception text.
    /// </summary>
    protected void EnsureDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory( path );
        }
        catch (SystemException e)
        {
            CoreMessageSource.Instance.Write(
                MessageLocation.Unknown, SeverityType.Fatal, "PS0019",
                this.GetCompileTask().TaskType.Name, path, e.Message );
        }
    }
}
