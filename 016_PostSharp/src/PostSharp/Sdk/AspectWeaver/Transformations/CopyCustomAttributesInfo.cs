/*
 * Pairs a template custom attribute with the override action to apply when copying that attribute
 * onto a target element.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal sealed class CopyCustomAttributesInfo
    {
        public CopyCustomAttributesInfo(CustomAttributeDeclaration templateCustomAttribute, CustomAttributeOverrideAction overrideAction )
        {
            this.OverrideAction = overrideAction;
            this.TemplateCustomAttribute = templateCustomAttribute;
        }

        public CustomAttributeOverrideAction OverrideAction { get; private set; }

        public CustomAttributeDeclaration TemplateCustomAttribute { get; private set; }
    }
}
