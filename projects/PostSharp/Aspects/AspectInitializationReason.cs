namespace PostSharp.Aspects
{
    /// <summary>
    /// Why woven code initializes the aspects of an object (the argument of the <c>InitializeAspectInstance</c>
    /// advice).
    /// </summary>
    public enum AspectInitializationReason
    {
        /// <summary>The object is being built by a constructor.</summary>
        Constructor,
        Construction = Constructor,

        /// <summary>The object is a clone (<see cref="object.MemberwiseClone"/>) of another.</summary>
        Clone,
        MemberwiseClone = Clone,

        /// <summary>The object has been deserialized.</summary>
        Deserialization,
        Deserialize = Deserialization,

        /// <summary>User code asked for the initialization.</summary>
        Manual,
        ProtectedMethod = Manual
    }
}
