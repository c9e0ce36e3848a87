/*
 * Supplies the name written for a declaration; the default mapper returns its Name unchanged.
 */
namespace PostSharp.Sdk.CodeModel
{
    public class NameMapper
    {
        public static readonly NameMapper Default = new NameMapper();

        /// <summary>
        /// Subclasses override this to substitute names; this base version ignores options.
        /// </summary>
        public virtual string GetName(INamedMetadataDeclaration declaration, ReflectionNameOptions options)
        {
            return declaration.Name;
        }
    }
}
