/*
 * Finds every element marked with RequiresAdviceAnalysisAttribute and passes methods to the
 * analyzer that the plug-in manager returns for the marking attribute's type. A marked method is
 * analyzed directly. A marked type is treated as an annotation type, so every element carrying
 * that annotation is analyzed instead. A missing analyzer produces error LA0066 and the annotation
 * is skipped. The task returns true in every case.
 */
using System.Collections.Generic;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver
{
    public sealed class AdviceAnalyzerTask : Task
    {
        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;
            PlugInManager plugInManager = PlugInManager.Get(this.Project);
            IAnnotationRepositoryService annotationRepositoryService = this.Project.GetService<IAnnotationRepositoryService>();
            IEnumerator<IAnnotationInstance> annotations = annotationRepositoryService.GetAnnotationsOfType(module.FindType(typeof(RequiresAdviceAnalysisAttribute)).GetTypeDefinition(), true, true);
            while (annotations.MoveNext())
            {
                IAnnotationInstance annotation = annotations.Current;
                // The analyzer is chosen by the type that declares the annotation's constructor,
                // i.e. the concrete attribute class that was applied.
                IAdviceAnalyzer analyzer = plugInManager.GetHandlerAnalyzer(annotation.Value.Constructor.DeclaringType);
                if (analyzer == null)
                {
                    AspectWeaverMessageSource.Instance.Write(annotation, SeverityType.Error, "LA0066", annotation.TargetElement);
                    continue;
                }
                MethodDefDeclaration methodDef = annotation.TargetElement as MethodDefDeclaration;
                if (methodDef != null)
                {
                    analyzer.Analyze(methodDef);
                }
                else
                {
                    // A non-method target must be a type definition or this cast throws; that type
                    // is then looked up as an annotation type.
                    var typeDef = (TypeDefDeclaration)annotation.TargetElement;
                    IEnumerator<IAnnotationInstance> annotationsInType = annotationRepositoryService.GetAnnotationsOfType(typeDef, false, false);
                    while (annotationsInType.MoveNext())
                    {
                        // Every element carrying the marked type as an annotation must be a
                        // method, otherwise this cast throws.
                        methodDef = (MethodDefDeclaration)annotationsInType.Current.TargetElement;
                        analyzer.Analyze(methodDef);
                    }
                }
            }
            return true;
        }
    }
}
