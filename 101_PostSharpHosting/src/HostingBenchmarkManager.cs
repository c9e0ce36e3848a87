/*
 * Benchmark manager for the hosted compiler. Each measurement is labelled with the file name of
 * the module of the current project, which is cached until the current project changes.
 * Benchmarking is on when there is no project, and otherwise only when the project enables it
 * through a property.
 */
using PostSharp.Sdk.Utilities;

namespace PostSharp.Hosting
{
    internal sealed class HostingBenchmarkManager : PostSharp.Sdk.Utilities.BenchmarkManager
    {
        private PostSharp.Sdk.Extensibility.Project currentProject;

        /// <summary>
        /// Kept in step with currentProject; it stays "" while no project is current.
        /// </summary>
        private string currentContextString = "";

        protected override string GetContextString()
        {
            PostSharp.Hosting.PostSharpObject postSharpObject = PostSharpObject.GetInstance();

            PostSharp.Sdk.Extensibility.Project project = null;
            if (postSharpObject != null)
            {
                project = postSharpObject.CurrentProject;
            }

            // Casting to object forces a reference comparison, so the label is rebuilt only when a
            // different project instance becomes current.
            if ((object)this.currentProject != (object)project)
            {
                this.currentProject = project;
                if (project == null)
                {
                    this.currentContextString = "";
                }
                else
                {
                    this.currentContextString = project.Module.FileName;
                }
            }
            return this.currentContextString;
        }

        protected override bool IsBenchmarkEnabled()
        {
            PostSharp.Hosting.PostSharpObject postSharpObject = PostSharpObject.GetInstance();

            PostSharp.Sdk.Extensibility.Project project = null;
            if (postSharpObject != null)
            {
                project = postSharpObject.CurrentProject;
            }

            PostSharp.Sdk.Extensibility.ProjectProperty property = null;

            if (project != null)
            {
                property = project.Properties.GetProperty("BenchmarkOutputEnabled");
            }

            // This is an exact, case-sensitive string comparison, so "true" or "TRUE" disable
            // benchmarking. A missing property disables it, while having no project at all enables
            // it.
            return project == null || (property != null && property.Value == "True");
        }
    }
}
