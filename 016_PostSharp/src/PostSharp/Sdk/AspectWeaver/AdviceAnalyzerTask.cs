/*
 * Drives advice analysis over the current module. It enumerates every
 * RequiresAdviceAnalysisAttribute annotation and picks an analyzer from the registry by the
 * annotation's attribute type. A method target is analyzed directly. Any other target is treated
 * as a type, and the annotations of that type are enumerated, each target being analyzed as a
 * method. Annotations without a matching analyzer only produce a debug message.
 */
using System.Collections.Generic;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver
{
  /// <summary>
  /// Task that invokes advice analyzers. For each <see cref="RequiresAdviceAnalysisAttribute"/>
  /// annotation found in the assembly, calls the method <see cref="AdviceAnalyzer.Analyze"/>.
  /// </summary>
  public sealed class AdviceAnalyzerTask : Task
  {
    
    public override bool Execute()
    {
      ModuleDeclaration module = this.Project.Module;
      
      AdviceAnalyzerRegistry repository = AdviceAnalyzerRegistry.GetInstance( this.Project );
      IAnnotationRepositoryService repositoryService = this.Project.GetService<IAnnotationRepositoryService>( true );

      ITypeSignature requiresAdviceAnalysisAttribute =
        module.FindType( typeof(RequiresAdviceAnalysisAttribute) );

      // For each method or type requiring advice analysis, invoke the matching analyzer.
      IEnumerator<IAnnotationInstance> annotations =
        repositoryService.GetAnnotationsOfType( requiresAdviceAnalysisAttribute.GetTypeDefinition(), true );

      while ( annotations.MoveNext() )
      {
        IAnnotationInstance annotation = annotations.Current;
        // The analyzer is chosen by the type that declares the annotation's attribute constructor,
        // that is, by the attribute type itself.
        IAdviceAnalyzer analyzer = repository.GetAssemblyAdviceAnalyzer( annotation.Value.Constructor.DeclaringType );

        // A missing analyzer does not stop the loop. The remaining annotations are still
        // processed.
        if (analyzer == null)
        {
          SdkMessages.Messages.Write( annotation, SeverityType.Debug, "LA0066", annotation.TargetElement );
        } else
        {

          MethodDefDeclaration targetMethod;

          targetMethod = annotation.TargetElement as MethodDefDeclaration;

          if ( targetMethod != null )
          {
            analyzer.Analyze( targetMethod );
          }
          else
          {
            // A non-method target is cast to TypeDefDeclaration, and every target of the
            // annotations found under it is cast to MethodDefDeclaration before being analyzed.
            IEnumerator<IAnnotationInstance> subAnnotations =
              repositoryService.GetAnnotationsOfType( (TypeDefDeclaration) annotation.TargetElement, false );

            while ( subAnnotations.MoveNext() )
            {
              targetMethod = (MethodDefDeclaration) subAnnotations.Current.TargetElement;
              analyzer.Analyze( targetMethod );
            }
          }
        }
      }

      // The task reports success in every case, including when no analyzer was found.
      return true;
    }
  }
}
