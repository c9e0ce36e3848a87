namespace PostSharp.Sdk.Extensibility
{
    public sealed partial class Project
    {
        /// <summary>
        /// Adds the task every project ends with: the compile task, which writes the module to the file named by the
        /// property <c>Output</c> (phase <see cref="TaskPhase.Generate"/>, after the other tasks of that phase).
        /// Implemented in <c>Project.CompileTask.cs</c>, which joins the build with the compile task.
        /// </summary>
        partial void AddCompileTask();
    }
}
