namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// ContainsGenericArguments, IsGenericDefinition and IsGenericInstance answer different
    /// questions. A non-generic element reports false for both properties.
    /// </summary>
    public interface IGeneric
    {
#pragma warning disable HeuristicalLifeCycle
        bool ContainsGenericArguments();
#pragma warning restore HeuristicalLifeCycle

        /// <summary>
        /// The default is None, and ResolveGenericParameterDefinitions is the only other
        /// GenericContextOptions value.
        /// </summary>
        GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None );


        /// <summary>
        /// Determines if the current element is the generic definition of a generic collection.
        /// </summary>
#pragma warning disable HeuristicalLifeCycle
        bool IsGenericDefinition { get; }
#pragma warning restore HeuristicalLifeCycle

        /// <summary>
        /// Determines if the current element is the generic instance of a
        /// generic collection.
        /// </summary>
#pragma warning disable HeuristicalLifeCycle
        bool IsGenericInstance { get; }
#pragma warning restore HeuristicalLifeCycle


    }
}
