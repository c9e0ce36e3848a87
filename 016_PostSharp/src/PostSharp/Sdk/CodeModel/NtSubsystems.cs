namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// CLR Subsystems.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The complete list of subsystems is available in
    /// <c>winnt.h</c>.
    /// </para>
    /// </remarks>
    public static class NtSubsystems
    {
        /// <summary>
        /// Windows graphical user interface (GUI) subsystem.
        /// </summary>
        public const int WindowsGui = 2;

        /// <summary>
        /// Windows character-mode user interface (CUI) subsystem.
        /// </summary>
        public const int WindowsCui = 3;

        /// <summary>
        /// Windows CE subsystem.
        /// </summary>
        public const int WindowsCeGui = 9;

        /// <summary>
        /// These are plain int constants rather than an enum, so a subsystem value absent from this
        /// list is still representable.
        /// </summary>
        public const int Xbox = 20;
    }
}
