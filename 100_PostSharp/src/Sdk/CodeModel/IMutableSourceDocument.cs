/*
 * A source document whose file name can be changed; the new property hides the read-only base
 * property.
 */
using PostSharp.Constraints;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    [InternalImplement]
    public interface IMutableSourceDocument : ISourceDocument
    {
        new string FileName { get; set; }

       
    }
}
