using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language.TransformationSpecs
{
    // The source form of 034's AddCustomAttributeSpec, whose only copy is the weaver's output (left out): the same
    // members, caption and constructors, without the [Immutable] and [Aggregatable] implementation the weaver added.
    // The constructors are public: the weaver's output has them protected with the depth argument of woven
    // constructors, and the quick-action instance creates the spec with `new`.
    [Immutable]
    internal class AddCustomAttributeSpec : ICodeEnhancementSpec
    {
        private readonly string elementName;

        [Reference]
        public AttributeDescription AttributeDescription { get; }

        public string GlobalAspectsFilePath { get; }

        public string? ProjectName { get; }

        [Reference]
        public ICodeElement? CodeElement { get; }

        public string Caption
        {
            get
            {
                if ( this.ProjectName != null )
                {
                    return $"Add custom attribute [{this.AttributeDescription.Name}] to {this.elementName} in project {this.ProjectName}.";
                }
                else
                {
                    return $"Add custom attribute [{this.AttributeDescription.Name}] to {this.elementName}.";
                }
            }
        }

        public AddCustomAttributeSpec( string elementName, AttributeDescription attribute, ICodeElement codeElement )
        {
            this.elementName = elementName;
            this.AttributeDescription = attribute;
            this.CodeElement = codeElement;
        }

        public AddCustomAttributeSpec( string path, string elementName, AttributeDescription attribute, string projectName )
        {
            this.elementName = elementName;
            this.GlobalAspectsFilePath = path;
            this.AttributeDescription = attribute;
            this.ProjectName = projectName;
        }
    }
}
