using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// GenericConstraintContext is NoAutoBoxing | RequiresEquality, which is 3. RequiresSameSign is
    /// not part of it.
    /// </summary>
    [Flags]
    internal enum IsAssignableToOptions
    {
        Default = 0,
        NoAutoBoxing = 1,
        RequiresEquality = 1 << 1,
        RequiresSameSign = 1 << 2,

        /// <summary>
        /// Used to compare a generic constraints, for instance a method has a parameter of type T where
        /// T is constrained by a base class or an interface.
        /// </summary>
        GenericConstraintContext = NoAutoBoxing | RequiresEquality
    }
}
