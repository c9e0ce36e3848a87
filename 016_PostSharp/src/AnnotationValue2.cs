/*
 * Holds a template custom attribute declaration together with its override action. The constructor
 * sets both once, and the setters are private, so afterwards the pair can only be read through the
 * two getters.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;

internal sealed class AnnotationValue2
{
    private PostSharp.Aspects.Advices.CustomAttributeOverrideAction overrideAction;
    private PostSharp.Sdk.CodeModel.CustomAttributeDeclaration templateCustomAttribute;

    public AnnotationValue2(PostSharp.Sdk.CodeModel.CustomAttributeDeclaration templateCustomAttribute, PostSharp.Aspects.Advices.CustomAttributeOverrideAction overrideAction)
    {
        // Both values are stored as given, with no null check, so either getter may return null.
        this.SetOverrideAction(overrideAction);
        this.SetTemplateAttribute(templateCustomAttribute);
    }


    public PostSharp.Aspects.Advices.CustomAttributeOverrideAction GetOverrideAction()
    {
        return overrideAction;
    }

    private void SetOverrideAction(PostSharp.Aspects.Advices.CustomAttributeOverrideAction value)
    {
        overrideAction = value;
    }

    public PostSharp.Sdk.CodeModel.CustomAttributeDeclaration GetTemplateAttribute()
    {
        return templateCustomAttribute;
    }

    private void SetTemplateAttribute(PostSharp.Sdk.CodeModel.CustomAttributeDeclaration value)
    {
        templateCustomAttribute = value;
    }
}
