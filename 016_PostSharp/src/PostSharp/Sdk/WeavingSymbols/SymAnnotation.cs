/*
 * An immutable record of one annotation on a declaration: the declaration it targets, the class
 * that provides it, its argument and description text, and how many lines of code it counts as
 * avoiding. Every value is fixed by the constructor, because all the setters are private.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.WeavingSymbols
{
    public sealed class SymAnnotation : Declaration
    {
        private int linesOfCodeAvoided;
        private string arguments;
        private MetadataDeclaration targetDeclaration;
        private string description;
        private MetadataDeclaration annotationClass;

        /// <summary>
        /// The annotation class comes in as a TypeDefDeclaration but is stored as a
        /// MetadataDeclaration. No argument is checked, so nulls pass straight through to the
        /// properties.
        /// </summary>
        public SymAnnotation( MetadataDeclaration targetDeclaration, TypeDefDeclaration annotationClass, string arguments, string description, int linesOfCodeAvoided )
        {
            this.TargetDeclaration = targetDeclaration;
            this.AnnotationClass = annotationClass;
            this.Description = description;
            this.Arguments = arguments;
            this.LinesOfCodeAvoided = linesOfCodeAvoided;
        }

        /// <summary>
        /// The count is supplied by the caller, and nothing here keeps it at zero or above.
        /// </summary>
        public int LinesOfCodeAvoided
        {
            get { return this.linesOfCodeAvoided; }
            private set { this.linesOfCodeAvoided = value; }
        }

        public string Arguments
        {
            get { return this.arguments; }
            private set { this.arguments = value; }
        }

        public MetadataDeclaration TargetDeclaration
        {
            get { return this.targetDeclaration; }
            private set { this.targetDeclaration = value; }
        }

        public string Description
        {
            get { return this.description; }
            private set { this.description = value; }
        }

        public MetadataDeclaration AnnotationClass
        {
            get { return this.annotationClass; }
            private set { this.annotationClass = value; }
        }
    }
}
