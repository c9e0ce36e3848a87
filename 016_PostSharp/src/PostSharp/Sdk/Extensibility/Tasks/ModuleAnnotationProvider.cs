#region Using Directives

using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using System.Collections.Generic;

#endregion


namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Administrative task doing nothing but defines the default context for annotation finding
    /// (the current module).
    /// </summary>
    public sealed class ModuleAnnotationProvider : Task, IAnnotationProvider 
    {
        #region IAnnotationProvider Members

        /// <summary>
        /// Gets a collection of annotations from the current <see cref="CodeModel.Module"/>.
        /// </summary>
        /// <value>
        /// The collection of annotations from the current <see cref="CodeModel.Module"/>.
        /// </value>
        public IEnumerator<IAnnotationInstance> GetAnnotations()
        {
            // The iterator runs lazily, so Project.Module is read at the caller's first MoveNext,
            // not when GetAnnotations is called. Only custom attribute rows of the current module
            // are listed.
            IEnumerator<MetadataDeclaration> enumerator = this.Project.Module.GetDeclarationEnumerator( TokenType.CustomAttribute );
            while ( enumerator.MoveNext() )
            {
                // Each custom attribute declaration is itself the annotation instance, so it is
                // returned as is, with no wrapper.
                CustomAttributeDeclaration customAttribute = (CustomAttributeDeclaration) enumerator.Current;
                yield return customAttribute;
            }
        }

        #endregion

        /// <summary>
        /// Executes the current <see cref="Task"/>.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the task could be executed successfully, otherwise <b>false</b>.
        /// </returns>
        public override bool Execute()
        {
            // There is no work at execution; the task is useful only through GetAnnotations.
            return true;
        }
    }
}
