namespace PostSharp.Sdk.CodeWeaver
{
#pragma warning disable 1591

    /// <summary>
    /// Implementers prepare their advices before weaving starts.
    /// </summary>
    internal interface IWeaverClient
    {
        /// <summary>
        /// Called before the weaving, to prepare advices.
        /// </summary>
        /// <param name="weaver">Weaver of the future weaving operation.</param>
        void ProvisionAdvices( Weaver weaver );
    }
}
