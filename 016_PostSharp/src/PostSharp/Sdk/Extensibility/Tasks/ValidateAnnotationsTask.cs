using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Executes compile-time validation of all annotations implementing the
    /// <see cref="IValidableAnnotation"/> interface and removes the annotations
    /// that are not validated. 
    /// </summary>
    public sealed class ValidateAnnotationsTask : Task
    {
        IType suppressAnnotationValidationAttribute;
        readonly Dictionary<TypeDefDeclaration, bool> suppressedTypes = new Dictionary<TypeDefDeclaration, bool>();


        bool SuppressValidation( TypeDefDeclaration type )
        {
            // Check if the type is in the cache.
            bool result;
            if ( this.suppressedTypes.TryGetValue( type, out result ) )
                return result;

            // Check the type.
            if ( type.CustomAttributes.GetOneByType( this.suppressAnnotationValidationAttribute ) != null )
            {
                result = true;
            }
            else if ( type.BaseType != null && SuppressValidation( type.BaseTypeDef ) )
            {
                result = true;
            }
            else
            {
                foreach ( InterfaceImplementationDeclaration interfaceImplementation in type.InterfaceImplementations )
                {
                    if ( SuppressValidation( interfaceImplementation.ImplementedInterface.GetTypeDefinition() ) )
                    {
                        result = true;
                        break;
                    }
                }
            }

            this.suppressedTypes.Add( type, result );
            return result;
        }

        /// <summary>
        /// Executes the current stage of processing.
        /// </summary>
        /// <returns>true in case of success, false in case of failure.</returns>
        public override bool Execute()
        {
            // Prepare search declarations (in the domain: a module that references neither type gets no reference).
            ModuleDeclaration module = this.Project.Module;
            this.suppressAnnotationValidationAttribute = module.Domain.FindTypeDefinition( typeof(SuppressAnnotationValidationAttribute), BindingOptions.DontThrowException );

            IAnnotationRepositoryService annotationRepositoryService =
                this.Project.GetService<IAnnotationRepositoryService>( true );

            // Enumerate annotations while collecting the annotations to remove,
            // because removing them during the enumeration would change the list of annotations.
            IEnumerator<IAnnotationInstance> enumeration = annotationRepositoryService.GetAnnotationsOfType( typeof(IValidableAnnotation), true, true );
            List<IAnnotationInstance> annotationsToRemove = new List<IAnnotationInstance>();
            while ( enumeration.MoveNext() )
            {
                IAnnotationInstance annotationInstance = enumeration.Current;

                TypeDefDeclaration typeDef = ((ITypeSignature)annotationInstance.Value.Constructor.DeclaringType).GetTypeDefinition( BindingOptions.Default );

                if ( SuppressValidation( typeDef ) )
                    continue;

                IValidableAnnotation annotation =
                    (IValidableAnnotation)CustomAttributeHelper.ConstructRuntimeObject( annotationInstance.Value );
                object serializedObject = annotationInstance.TargetElement.GetReflectionObjectImpl(
                    null, null,
                    BindingOptions.Default );

                bool isValid;

                try
                {
                    // Exceptions in users code are important.
                    isValid =

                        // Execute user code.
                        ExceptionHelper.ExecuteUserCode(

                            // Exceptions should be reported at the declaration site.
                            MessageLocation.Of( annotationInstance ),

                            // User code.
                            () => annotation.CompileTimeValidate( serializedObject ) );
                }
                catch ( InvalidAnnotationException e )
                {
                    isValid = false;

                    CoreMessageSource.Instance.Write(
                        typeDef,
                        SeverityType.Error,
                        "PS0121",
                        typeDef, annotationInstance.TargetElement, e.Message );
                }

                if ( !isValid )
                {
                    annotationsToRemove.Add( annotationInstance );
                }
            }


            foreach ( IAnnotationInstance annotationInstance in annotationsToRemove )
            {
                annotationRepositoryService.RemoveAnnotation( annotationInstance );
            }

            return true;
        }
    }
}
