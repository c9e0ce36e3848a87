namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Where a node is inserted relative to a reference node; with no reference node, <see cref="Before"/> means
    /// first and <see cref="After"/> means last.
    /// </summary>
    public enum NodePosition
    {
        Before,
        After
    }
}
