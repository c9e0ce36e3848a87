/*
 * Chooses the image section that receives data; Default has the same value as Text, 0.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum DataSectionKind
    {
        Default = 0,
        Text = 0,

        Data = 1,
        ThreadLocalStorage = 2,
    }
}
