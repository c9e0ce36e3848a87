namespace PostSharp.Reflection
{
    /// <summary>
    /// When a location (field, property, parameter, return value) is validated.
    /// </summary>
    public enum LocationValidationContext
    {
        Default,

        /// <summary>A value assigned to the location, or an input argument.</summary>
        InputValue = Default,

        /// <summary>An input argument, when the method starts.</summary>
        Precondition,

        /// <summary>An output argument or the return value, when the method returns.</summary>
        SuccessPostcondition
    }
}
