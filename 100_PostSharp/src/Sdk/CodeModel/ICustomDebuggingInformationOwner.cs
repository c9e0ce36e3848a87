/*
 * An element that carries custom debugging information, which can be both read and replaced.
 */
namespace PostSharp.Sdk.CodeModel
{
    public interface ICustomDebuggingInformationOwner
    {
        CustomDebuggingInformation CustomDebuggingInformation
        {
            get;
            set;
        }

    }
}
