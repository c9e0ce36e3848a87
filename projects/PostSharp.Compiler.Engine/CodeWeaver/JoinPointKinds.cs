using System;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Kinds of join points at which the code weaver weaves an advice (combinable: an advice given several kinds is
    /// woven at each).
    /// </summary>
    [Flags]
    public enum JoinPointKinds
    {
        None = 0,

        /// <summary>At the entry of the method body.</summary>
        BeforeMethodBody = 1,

        /// <summary>When the method body returns normally.</summary>
        AfterMethodBodySuccess = 2,

        /// <summary>In place of each call to the target methods, in the methods of the pointcut.</summary>
        InsteadOfCall = 4,

        /// <summary>After each call to the target methods, in the methods of the pointcut.</summary>
        AfterCall = 8,

        /// <summary>In place of each call to the target methods, the advice's code written where the call stood.</summary>
        InsteadOfInlineCall = 16,

        /// <summary>At the entry of the static constructor of the type (created when missing).</summary>
        BeforeStaticConstructor = 32,

        /// <summary>At the entry of each instance constructor of the type, before the base constructor is called.</summary>
        BeforeInstanceConstructor = 64,

        /// <summary>In each instance constructor of the type that calls a base constructor, once the instance is initialized.</summary>
        AfterInstanceInitialization = 128
    }
}
