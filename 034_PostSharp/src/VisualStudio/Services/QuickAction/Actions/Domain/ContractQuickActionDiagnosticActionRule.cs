/*
 * Acts as the abstract base for contract quick-action rules, with derived rules for numbers and
 * strings. It holds a fixed table of the full type names of the sixteen PostSharp contract
 * attributes.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using Roslyn.Utilities;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    public abstract partial class ContractQuickActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// These are namespace-qualified attribute type names compared as plain strings. The field
        /// is private, so only this class, including its other partial parts, can read it, and
        /// derived rules cannot.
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
