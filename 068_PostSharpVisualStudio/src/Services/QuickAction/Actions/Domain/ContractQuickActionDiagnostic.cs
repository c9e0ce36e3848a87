/*
 * Defines an abstract quick-action rule base, built on CustomAttributeQuickActionRule, that holds
 * a fixed table of fully qualified contract attribute type names. Concrete subclasses supply the
 * actual actions.
 */
using PostSharp.VisualStudio.Interop;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Being abstract, it cannot be instantiated as a rule itself; only derived classes that add
    /// actions take effect.
    /// </summary>
    public abstract class ContractQuickActionDiagnostic : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Each entry is namespace plus type name with the Attribute suffix. The table is private
        /// and static, so it is one array visible only inside this class and not to subclasses.
        /// </summary>
        private static readonly string[] customAttributes =
            {
                "PostSharp.Patterns.Contracts.CreditCardAttribute",
                "PostSharp.Patterns.Contracts.EmailAddressAttribute",
                "PostSharp.Patterns.Contracts.PhoneAttribute",
                "PostSharp.Patterns.Contracts.RegularExpressionAttribute",
                "PostSharp.Patterns.Contracts.EnumDataTypeAttribute",
                "PostSharp.Patterns.Contracts.GreaterThanAttribute",
                "PostSharp.Patterns.Contracts.PositiveAttribute",
                "PostSharp.Patterns.Contracts.StrictlyPositiveAttribute",
                "PostSharp.Patterns.Contracts.LessThanAttribute",
                "PostSharp.Patterns.Contracts.RangeAttribute",
                "PostSharp.Patterns.Contracts.NegativeAttribute",
                "PostSharp.Patterns.Contracts.StrictlyGreaterThanAttribute",
                "PostSharp.Patterns.Contracts.StrictlyLessThanAttribute",
                "PostSharp.Patterns.Contracts.StrictlyNegativeAttribute",
                "PostSharp.Patterns.Contracts.UrlAttribute",
                "PostSharp.Patterns.Contracts.StringLengthAttribute"
            };
    }
}
