#region Using Directives

using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;

#endregion

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Task populating the <see cref="ImplementationBoundAttributesTask"/> service.
    /// </summary>
    public sealed class ImplementationBoundAttributesTask : Task
    {

        /// <summary>
        /// Filled only by Execute; before it runs, IsImplementationBound returns false for every
        /// type.
        /// </summary>
        private readonly Set<IType> implementationBoundAttributes = new Set<IType>();

        /// <summary>
        /// Gets the <see cref="ImplementationBoundAttributesTask"/> task.
        /// </summary>
        /// <param name="project">Current <see cref="Project"/>.</param>
        /// <returns>The <see cref="ImplementationBoundAttributesTask"/> task.</returns>
        public static ImplementationBoundAttributesTask GetTask(Project project)
        {
            return project.GetTask<ImplementationBoundAttributesTask>(true);
        }


        /// <summary>
        /// Executes the current <see cref="Task"/>.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the task could be executed successfully, otherwise <b>false</b>.
        /// </returns>
        public override bool Execute()
        {
            // Finds the ImplementationBoundAttributeAttribute type in the current module and asks
            // the repository for every annotation of that type.
            IEnumerator<IAnnotationInstance> annotations = this.Project.GetService<IAnnotationRepositoryService>(true).GetAnnotationsOfType(
                this.Project.Module.FindType( typeof(ImplementationBoundAttributeAttribute) ).GetTypeDefinition(), false
                );
            
            while (annotations.MoveNext())
            {
                // The first constructor argument of each marker annotation is the attribute type
                // it marks. AddIfAbsent keeps a single entry when several annotations name the
                // same type.
                this.implementationBoundAttributes.AddIfAbsent( (IType) annotations.Current.Value.ConstructorArguments[0].Value.Value );
            }
            return true;
        }

        /// <summary>
        /// Determines whether the specified custom attribute is bound to implementation. In this case it can be safely
        /// duplicated.
        /// </summary>
        /// <param name="attributeType">A custom attribute type.</param>
        /// <returns>
        ///     <c>true</c> if the specified attribute is implementation-bound, otherwise <c>false</c>.
        /// </returns>
        public bool IsImplementationBound(IType attributeType)
        {
            // Lookup is by the IType instance held in the set, as gathered by Execute.
            return this.implementationBoundAttributes.Contains( attributeType );
        }

    }
}
