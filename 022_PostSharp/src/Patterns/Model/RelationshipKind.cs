using System;

namespace PostSharp.Patterns.Model
{
    [Flags]
    public enum RelationshipKind : short
    {
        None = 0,
        Default = 1,
        Child = 2,

        /// <summary>
        /// There is the right aspect to be applied to a child not item but reference. In
        /// this case, attachment handlers are not called, but events are raised. This is
        /// a behavior that can be considered as a workaround.
        /// </summary>
        Reference = 4,
        ParentSurrogate = 8,
        Parent = 16,
        ChildOrParentSurrogate = Child | ParentSurrogate
    }
}
