/*
 * Records an annotation applied to a declaration and exposes it as an aspect reference. Every
 * value comes through the constructor and cannot change afterwards. Through the interface it
 * reports its annotation class as the advice, never counts as a transformation, and has no
 * semantic.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AnnotationInfo : IAspectReference
    {

        public AnnotationInfo([Required] DeclarationInfo targetDeclaration, DeclarationInfo annotationClass, string arguments, string description, int linesOfCodeAvoided)
        {
            TargetDeclaration = targetDeclaration;
            AnnotationClass = annotationClass;
            Arguments = arguments;
            LinesOfCodeAvoided = linesOfCodeAvoided;
            Description = description;
        }

        public DeclarationInfo TargetDeclaration { get; private set; }
        /// <summary>
        /// Through the interface, the annotation class plays the role that an advice declaration
        /// plays for join points.
        /// </summary>
        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return  AnnotationClass; }
        }

        /// <summary>
        /// Annotations only mark code, so they report false here, while aspect targets and join
        /// points report true.
        /// </summary>
        bool IAspectReference.IsTransformation
        {
            get { return false; }
        }

        public DeclarationInfo AnnotationClass { get; private set; }

        public string Description { get; private set; }

        public string Arguments { get; private set; }
        public int LinesOfCodeAvoided { get; private set; }

        string IAspectReference.Semantic
        {
            get { return null; }
        }
    }
}
