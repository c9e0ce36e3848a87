using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    // Joins with the weaving layer: the parts that the types of annotations name (the runtime's IAspect names
    // "AspectWeaver") are task types of that layer.
    public sealed partial class AutoDetectTask
    {
        /// <summary>
        /// Processes the <see cref="PostSharp.Extensibility.RequirePostSharpAttribute"/> attributes of the types of the
        /// module's annotations, of their base types and of the interfaces they implement.
        /// </summary>
        partial void ProcessAnnotationTypes( ref bool success )
        {
            AnnotationRepositoryTask repository = this.Project.GetTask<AnnotationRepositoryTask>( false );
            if ( repository == null )
                return;

            HashSet<TypeDefDeclaration> visited = new HashSet<TypeDefDeclaration>();

            foreach ( IAnnotationInstance annotation in repository.Annotations )
                success &= this.ProcessAnnotationType( AnnotationRepositoryTask.GetAnnotationType( annotation ), visited );
        }

        private bool ProcessAnnotationType( TypeDefDeclaration type, HashSet<TypeDefDeclaration> visited )
        {
            if ( type == null || type.Module.IsMscorlib || !visited.Add( type ) )
                return true;

            bool success = this.ProcessAssembly( type.CustomAttributes, false );

            success &= this.ProcessAnnotationType( type.BaseTypeDef, visited );

            foreach ( InterfaceImplementationDeclaration implementation in type.InterfaceImplementations )
                success &= this.ProcessAnnotationType( implementation.ImplementedInterface.GetTypeDefinition( BindingOptions.DontThrowException ), visited );

            return success;
        }
    }
}
