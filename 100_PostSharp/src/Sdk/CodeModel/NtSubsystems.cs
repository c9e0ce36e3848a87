/*
 * Subsystem numbers for the PE header, for example 2 for a Windows GUI image and 3 for a console
 * image.
 */
namespace PostSharp.Sdk.CodeModel
{
    public static class NtSubsystems
    {
        public const int WindowsGui = 2;
        public const int WindowsCui = 3;
        public const int WindowsCeGui = 9;
        public const int Xbox = 20;
    }
}
