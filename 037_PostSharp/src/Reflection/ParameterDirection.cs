namespace PostSharp.Reflection
{
    /// <summary>
    /// Direction attribute of a parameter.
    /// </summary>
    public enum ParameterDirection : byte
    {
        /// <summary>
        /// Zero value of the enumerated type, representing a parameter with no direction flag.
        /// </summary>
        InValue = 0,

        /// <summary>
        /// The parameter is passed by reference for input.
        /// </summary>
        ByRefIn = 1,

        /// <summary>
        /// The parameter is passed by reference for output.
        /// </summary>
        ByRefOut = 2,

        /// <summary>
        /// The parameter is passed by reference for both input and output.
        /// </summary>
        ByRefInOut = 3,

        /// <summary>
        /// The parameter is the out return value of the method.
        /// </summary>
        ReturnValue = 4,

        /// <summary>
        /// The parameter is the reference return value of the method.
        /// </summary>
        ReturnRef = 5,
    }
}
