/*
 * Stores typed values on an object and reads them back, keyed by TagId.
 */
namespace PostSharp.Sdk.CodeModel
{
    public interface ITaggable
    {
        T GetTag<T>( TagId tagId );

        void SetTag<T>( TagId tagId, T value );
    }
}
