namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Types that only give a name to the metadata tokens passed to the debugger attributes.
    /// </summary>
    public static class Dummy
    {
        public enum SourceMemberId
        {
        }

        public enum TargetMemberId
        {
        }
    }
}
