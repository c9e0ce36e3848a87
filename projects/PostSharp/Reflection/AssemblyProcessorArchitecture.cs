namespace PostSharp.Reflection
{
    /// <summary>
    /// Processor architecture of an assembly, as its metadata declares it.
    /// </summary>
    public enum AssemblyProcessorArchitecture
    {
        None = 0,
        MSIL = 1,
        X86 = 2,
        IA64 = 3,
        Amd64 = 4,
        Arm = 5,
        Arm64 = 6,
        NoPlatform = 7,
        No = NoPlatform,
        WinMD = 8
    }
}
