/*
 * Internal enums for assertion conditions and implicit-use flags, where each flags Default is a
 * fixed combination.
 */
namespace JetBrains.Annotations
{
    internal enum AssertionConditionType : int
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
    }
    [global::System.Flags]
    internal enum ImplicitUseKindFlags : int
    {
        /// <summary>
        /// Default is 7, the union of Access, Assign and Instantiated (1 | 2 | 4).
        /// </summary>
        Default = 7,
        Access = 1,
        Assign = 2,
        Instantiated = 4,
    }
    [global::System.Flags]
    internal enum ImplicitUseTargetFlags : int
    {
        Default = 1,
        Itself = 1,
        Members = 2,
        /// <summary>
        /// WithMembers is 3, which is Itself plus Members, and Default equals Itself alone.
        /// </summary>
        WithMembers = 3,
    }
}
