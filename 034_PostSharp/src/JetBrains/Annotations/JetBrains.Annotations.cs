/*
 * Holds three internal enums; the two [Flags] enums combine bits, with Default meaning all use
 * kinds (1 | 2 | 4 = 7) or Itself alone (1).
 */
using System;

namespace JetBrains.Annotations
{
    internal enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
    }

    [Flags]
    internal enum ImplicitUseKindFlags
    {
        Default = Access | Assign | Instantiated,
        Access = 1,
        Assign = 2,
        Instantiated = 4,
    }

    [Flags]
    internal enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members,
    }
}
