/*
 * Supplies the name written for a declaration; the default returns Name unchanged, and subclasses
 * can override it.
 */
namespace PostSharp.Sdk.CodeModel
{
    public class NameMapper
    {
        public static readonly NameMapper Default = new NameMapper();

        public virtual string GetName(INamedMetadataDeclaration declaration, ReflectionNameOptions options)
        {
            return declaration.Name;
        }
    }
}
