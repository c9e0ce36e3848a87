namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// What a cached <see cref="FormattingStringRecord"/> formats (part of a <see cref="FormattingStringKey"/>).
    /// </summary>
    internal enum FormattingStringKind : byte
    {
        Description = 0,
        Recorded = 1
    }
}
