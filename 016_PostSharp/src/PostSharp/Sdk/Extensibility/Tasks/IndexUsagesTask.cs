using System;
using System.Collections.Generic;

using PostSharp.Sdk.Collections;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Task indexing method usages, i.e. for each method it creates the collection of methods using it and the
    /// collection of methods used.
    /// </summary>
    public sealed class IndexUsagesTask : Task
    {
        /// <summary>
        /// Gets the <see cref="IndexUsagesTask"/> task.
        /// </summary>
        /// <param name="project">The current <see cref="Project"/>.</param>
        /// <returns>The <see cref="IndexUsagesTask"/> task.</returns>
        [Obsolete]
        public static IndexUsagesTask GetTask(Project project)
        {
            // The task is looked up by the literal name "IndexUsages". The cast throws if a task
            // of another type is registered under that name.
            return (IndexUsagesTask) project.Tasks["IndexUsages"];
        }
        /// <summary>
        /// Executes the <see cref="IndexUsagesTask"/> task.
        /// </summary>
        /// <param name="project">The current <see cref="Project"/>.</param>
        /// <returns><b>true</b> if the task could be executed successfully, otherwise <b>false</b>.</returns>
        [Obsolete("use project.Tasks[Task.Id].Execute()")]
        public static bool Execute(Project project)
        {
            // With "as", a task of another type under this name gives null here, and the call on
            // the next line then throws.
            IndexUsagesTask task = project.Tasks["IndexUsages"] as IndexUsagesTask;
            return task.Execute();
        }


        /// <summary>
        /// Executes the current <see cref="Task"/>.
        /// </summary>
        public override bool Execute()
        {
            // Index methods usages.
            this.Project.GetService<IIndexMethodUsageService>(true);
            // The service is requested only so that it gets created; the returned instance is not
            // kept, and the task always reports success.
            return true;
        }
        /// <summary>
        /// Gets the collection of methods using a given method.
        /// </summary>
        /// <param name="declaration">A method (or any <see cref="MetadataDeclaration"/>).</param>
        /// <returns>The collection of <see cref="MethodDefDeclaration"/> using the <paramref name="declaration"/>.</returns>
        [Obsolete("use IIndexMethodUsageService.GetUsers")]
        public static ICollection<MethodDefDeclaration> GetUsedBy(MetadataDeclaration declaration)
        {
            // Needs no task instance or project. The answer comes from MethodUsageIndexer.
            return MethodUsageIndexer.GetUsedBy(declaration);
        }
        /// <summary>
        /// Gets the collection of methods using a given method and their usages instructions.
        /// </summary>
        /// <param name="declaration">A method (or any <see cref="MetadataDeclaration"/>.</param>
        /// <returns>The collection of <see cref="MethodDefDeclaration"/> using the <paramref name="declaration"/>, with
        /// additional information about the instruction using it.</returns>
        [Obsolete("use IIndexMethodUsageService.GetUserInstructions")]
        public static IEnumerable<KeyValuePair<MethodDefDeclaration, IndexUsagesInstructions>> GetUsedByWithInstructions(
            MetadataDeclaration declaration)
        {
            return MethodUsageIndexer.GetUsedByWithInstructions(declaration);
        }
        /// <summary>
        /// Gets the collection of methods used by a given method.
        /// </summary>
        /// <param name="method">A method.</param>
        /// <returns>The collection of <see cref="MethodDefDeclaration"/> used by the <paramref name="method"/>.</returns>
        [Obsolete("use IIndexMethodUsageService.GetUsedDeclarations")]
        public static ICollection<MetadataDeclaration> GetUses(MethodDefDeclaration method)
        {
            // Returns the declarations used by the method, which may be any MetadataDeclaration,
            // not only method definitions.
            return MethodUsageIndexer.GetUses(method);
        }
        /// <summary>
        /// Gets the collection of methods used by a given method and their usages instructions.
        /// </summary>
        /// <param name="method">A method.</param>
        /// <returns>The collection of <see cref="MethodDefDeclaration"/> used by the <paramref name="method"/>, with
        /// additional information about the instructions using them.</returns>
        [Obsolete("use IIndexMethodUsageService.GetUsedDeclarationInstructions")]
        public static IEnumerable<KeyValuePair<MetadataDeclaration, IndexUsagesInstructions>> GetUsesWithInstructions( MethodDefDeclaration method )
        {
            return MethodUsageIndexer.GetUsesWithInstructions( method );
        }
        /// <summary>
        /// Moves a method body from a given method to another, in the context of the <see cref="IndexUsagesTask"/>.
        /// </summary>
        /// <param name="sourceMethod">Source <see cref="MethodDefDeclaration"/>.</param>
        /// <param name="targetMethod">Target <see cref="MethodDefDeclaration"/>.</param>
        [Obsolete("use IIndexMethodUsageService.MoveMethodBody")]
        public static void MoveMethodBody(MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod)
        {
            // The move goes through MethodUsageIndexer, so it is made in the context of the usage
            // index rather than directly on the two methods.
            MethodUsageIndexer.MoveMethodBody(sourceMethod, targetMethod);
        }
    }
}
