namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Priorities of the aspect weaver plug-ins that weave a step of their own (see
    /// <c>AspectWeaverPlugIn.StandardPriorities</c>).
    /// </summary>
    public static class TransformationStep
    {
        /// <summary>
        /// The portable serializer plug-in: after the built-in plug-in (100), before the fallback plug-ins (200), as the
        /// serializer plug-in of the older line (016).
        /// </summary>
        public const int Serialization = 101;
    }
}
