/*
 * A metadata declaration with a settable flag that marks it as weakly referenced.
 */
namespace PostSharp.Sdk.CodeModel
{
    public interface IWeakReferenceable : IMetadataDeclaration
    {
        bool IsWeaklyReferenced
        {
            get;
            set;
        }
    }
}
