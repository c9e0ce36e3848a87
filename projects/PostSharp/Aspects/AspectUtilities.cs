namespace PostSharp.Aspects
{
    /// <summary>
    /// Methods that user code calls and the weaver replaces.
    /// </summary>
    public static class AspectUtilities
    {
        /// <summary>
        /// Initializes the aspects of the object under construction at this point of the constructor. The weaver
        /// replaces each call by the initialization; in code that was not woven there is nothing to initialize.
        /// </summary>
        public static void InitializeCurrentAspects()
        {
        }
    }
}
