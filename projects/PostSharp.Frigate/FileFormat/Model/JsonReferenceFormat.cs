namespace PostSharp.Frigate.FileFormat.Model
{
    /// <summary>
    /// How <see cref="Access.FrigateToJsonSerializer"/> writes records and references to them.
    /// </summary>
    public enum JsonReferenceFormat
    {
        /// <summary>
        /// References are written as the kind of the referenced record; no addresses are written, so the output
        /// does not depend on the layout of the file.
        /// </summary>
        Symbolic = 0,

        /// <summary>
        /// Records and pages are written with their address, and references as the address of their target.
        /// </summary>
        Hybrid = 1
    }
}
