/*
 * Holds one attribute chosen for copying together with the action to take when the target already
 * has an attribute of the same type.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    sealed class CopyCustomAttributesInfo
    {
        public CopyCustomAttributesInfo( CustomAttributeDeclaration templateCustomAttribute, CustomAttributeOverrideAction overrideAction )
        {
            this.OverrideAction = overrideAction;
            this.TemplateCustomAttribute = templateCustomAttribute;
        }

        /// <summary>
        /// Set only by the constructor. It decides whether a conflicting attribute is ignored,
        /// reported, merged or simply added alongside.
        /// </summary>
        public CustomAttributeOverrideAction OverrideAction { get; private set; }

        public CustomAttributeDeclaration TemplateCustomAttribute { get; private set; }
    }
}
