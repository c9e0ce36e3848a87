namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Rounds sizes and addresses of the image up to an alignment (a power of two), e.g. a section to the file alignment.
    /// </summary>
    internal static class AlignmentExtensions
    {
        public static uint Align( this uint value, uint alignment ) => ( value + alignment - 1 ) & ~( alignment - 1 );
    }
}
