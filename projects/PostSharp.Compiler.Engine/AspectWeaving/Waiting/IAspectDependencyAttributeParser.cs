using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Reads an aspect-dependency custom attribute (bound to its attribute type by a plug-in) into a dependency.
    /// </summary>
    public interface IAspectDependencyAttributeParser
    {
        AspectDependencyAttributeInfo Parse( IAnnotationValue attribute, ModuleDeclaration module );
    }
}
